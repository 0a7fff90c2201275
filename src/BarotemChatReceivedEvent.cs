/*
 * Plain data for one received chat alert: its link, product number, message and UTC arrival time.
 */
using System;

namespace ItemManiaAutoRelist
{
    internal sealed class BarotemChatReceivedEvent
    {
        internal string ChatUrl = "";
        internal string ProductNumber = "";
        internal string Message = "";
        internal DateTime ReceivedAtUtc;
    }
}
