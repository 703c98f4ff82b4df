namespace TalviVo.Resources {
    using System;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Strings {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Strings() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("TalviVo.Resources.Strings", typeof(Strings).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Processing, please wait....
        /// </summary>
        internal static string Processing {
            get {
                return ResourceManager.GetString("Processing", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resource Scheduler.
        /// </summary>
        internal static string AppTitle {
            get {
                return ResourceManager.GetString("AppTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The recurrence pattern of this meeting was changed by the booking server. Please check it..
        /// </summary>
        internal static string PatternReset {
            get {
                return ResourceManager.GetString("PatternReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Not all of the requested resources are available for this time..
        /// </summary>
        internal static string ResourcesNotAllAvailable {
            get {
                return ResourceManager.GetString("ResourcesNotAllAvailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The time of this meeting has changed. Please check its catering order..
        /// </summary>
        internal static string CateringChange {
            get {
                return ResourceManager.GetString("CateringChange", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The time of this recurring meeting has changed. Please check the catering orders of its occurrences..
        /// </summary>
        internal static string CateringChangeRecur {
            get {
                return ResourceManager.GetString("CateringChangeRecur", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The booking could not be verified and must be checked by hand..
        /// </summary>
        internal static string ManualVerification {
            get {
                return ResourceManager.GetString("ManualVerification", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to One or more occurrences of this series conflict with other bookings..
        /// </summary>
        internal static string RecurConflict {
            get {
                return ResourceManager.GetString("RecurConflict", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The series could not be booked: {0}.
        /// </summary>
        internal static string RecurWarning {
            get {
                return ResourceManager.GetString("RecurWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Bookings can be made up to {0}..
        /// </summary>
        internal static string RecurEndDateWarning {
            get {
                return ResourceManager.GetString("RecurEndDateWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to this recurrence option is not supported..
        /// </summary>
        internal static string RecurInvalidOption {
            get {
                return ResourceManager.GetString("RecurInvalidOption", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to the series ends after the last date that can be booked..
        /// </summary>
        internal static string RecurInvalidEndDate {
            get {
                return ResourceManager.GetString("RecurInvalidEndDate", resourceCulture);
            }
        }
    }
}
