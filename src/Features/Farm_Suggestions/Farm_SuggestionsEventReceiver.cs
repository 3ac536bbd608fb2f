using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace OBBEZA.Suggestions.Features.Farm_Suggestions
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("7e6395cb-83bc-40f2-967f-7d0e01ca985d")]
    public class Farm_SuggestionsEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Registers the feed's activity type farm-wide when the feature is activated.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            SuggestionsGatherer gth = new SuggestionsGatherer();
            gth.EnsureActivityApplication();
        }


        /// <summary>
        /// Removes the activity type on deactivation; events already published keep whatever
        /// registration the gatherer leaves behind.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            base.FeatureDeactivating(properties);

            SuggestionsGatherer gth = new SuggestionsGatherer();
            gth.RemoveActivityApplication();
        }
    }
}
