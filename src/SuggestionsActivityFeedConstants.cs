/*
 * Holds the fixed strings that tie the suggestions activity feed together: the timer job name and
 * title, the activity application name to find or create, and the resource file and string keys
 * used to localize the activity type and its templates.
 */
namespace OBBEZA.Suggestions {


    /// <summary>
    /// Constatnts for Activity Feed
    /// </summary>
    public static class SuggestionsActivityFeedConstants
    {
        // Timer Job constants
        public const string SuggestionsActivityFeedTimerJob = "SuggestionsActivityFeedTimerJob";
        public const string SuggestionsActivityFeedTimerJobTitle = "Suggestions Activity Feed Job";
        public const string SuggestionsActivityFeedTimeJobLastRunTime = "TimeJobLastRunTime";

        // Settings constants
        public const string ActivityApplication = "OBBEZA.SuggestionsGatherer";
        /// <summary>
        /// Set as the resource file on both the activity type name and the template title, so the
        /// keys below must exist in it.
        /// </summary>
        public const string ResourceFile = "OBBEZA.Suggestions";

        public static class ActivityType
        {
            public static class Suggestion
            {
                /// <summary>
                /// Name by which the activity type is both looked up and created, so changing it
                /// makes the code create a new type.
                /// </summary>
                public const string ItemAdded = "ActivityFeed_Suggestion_ItemAdded";
                public const string ItemAddedDisplay = "ActivityFeed_Suggestion_ItemAdded_Type_Display";
                public const string ItemAddedSVTemplate = "ActivityFeed_Suggestion_ItemAdded_SV_Template";
                public const string ItemAddedMVTemplate = "ActivityFeed_Announcement_ItemAdded_MV_Template";
    
                // Event value (no localization support here)
                public const string SuggestionContentTypeValue = "Suggestion";
            }
        }
    }
}
