/*
 * Option enums for the dashboard: theme, notification style, handling of servers missing from a
 * selection, the overall account indicator, purchase kind and recovery actions. Each zero member
 * (System, Information, Cancel, Waiting, NewLicense, None) is the value an unset field of that
 * type holds.
 */
namespace ItemManiaAutoRelist
{
    internal enum ApplicationThemeMode
    {
        System = 0,
        Dark = 1,
        Light = 2
    }

    internal enum DashboardNotificationKind
    {
        Information = 0,
        Success = 1,
        Warning = 2
    }

    internal enum MissingServerSelectionAction
    {
        Cancel = 0,
        RegisterSelected = 1,
        StartExistingOnly = 2
    }

    internal enum OverallAccountIndicatorState
    {
        Waiting = 0,
        Healthy = 1,
        Warning = 2
    }

    internal enum ProductPurchaseMode
    {
        NewLicense = 0,
        AccountUpgrade = 1,
        Renewal = 2
    }

    internal enum RecoverySettingsAction
    {
        None = 0,
        ReplaceBodyImages = 1,
        CheckTitlesAndCharacters = 2,
        ReplaceAllProductDetails = 3,
        CleanUpSecondaryListings = 4,
        OpenOtherListingReview = 5,
        ConfigureLogin = 6,
        DeleteAccount = 7
    }
}
