/*
 * Records for the cloud-notification queue: one queued event, the trade details a log line may
 * carry, one finished trade, and the error for a reply the notification server refused.
 * DashboardNotificationPolicy turns a dashboard log line into a notification message and kind.
 */
using System;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductCloudNotificationEvent
    {
        internal string EventId = "";
        internal int AccountIndex;
        internal string Kind = "";
        internal string Title = "";
        internal string Message = "";
        internal DateTime CreatedAtUtc;
        internal string Marketplace = "";
        internal string MarketplaceAccountId = "";
        internal string TradeId = "";
        internal string ChatChannelNo = "";
        internal string ChatType = "";
        internal string ChatUrl = "";
        internal string BarotemProductNumber = "";
        internal bool IsPurchase;
    }

    internal sealed class ProductCloudNotificationMetadata
    {
        internal string TradeId = "";
        internal string ChatChannelNo = "";
        internal string ChatType = "";
    }

    internal sealed class ProductCloudTradeCompletion
    {
        internal int AccountIndex;
        internal string TradeId = "";
    }

    /// <summary>
    /// 401 and 403 are authentication failures; any other 4xx but 408 and 429 is permanent, so
    /// retrying it cannot succeed.
    /// </summary>
    internal sealed class ProductCloudNotificationHttpException : Exception
    {
        internal ProductCloudNotificationHttpException(int statusCode, string body)
            : base("알림 서버가 요청을 거절했습니다. HTTP " + statusCode)
        {
            StatusCode = statusCode;
            Body = body ?? "";
        }

        internal int StatusCode { get; }
        internal string Body { get; }

        internal bool IsAuthenticationFailure
        {
            get { return StatusCode == 401 || StatusCode == 403; }
        }

        internal bool IsPermanentFailure
        {
            get { return StatusCode >= 400 && StatusCode < 500 && !IsAuthenticationFailure && StatusCode != 408 && StatusCode != 429; }
        }
    }

    internal static class DashboardNotificationPolicy
    {
        /// <summary>
        /// A blank line gives false. Line breaks become spaces; a failure or error is a warning,
        /// a completion a success, and anything else information.
        /// </summary>
        internal static bool TryCreate(string rawMessage, out string message, out DashboardNotificationKind kind)
        {
            message = (rawMessage ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            kind = DashboardNotificationKind.Information;
            if (message.Length == 0) return false;
            if (message.IndexOf("실패", StringComparison.Ordinal) >= 0 || message.IndexOf("오류", StringComparison.Ordinal) >= 0)
                kind = DashboardNotificationKind.Warning;
            else if (message.IndexOf("완료", StringComparison.Ordinal) >= 0)
                kind = DashboardNotificationKind.Success;
            return true;
        }
    }
}
