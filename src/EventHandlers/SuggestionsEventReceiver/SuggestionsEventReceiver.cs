using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;

using OBBEZA.Suggestions.TimerJobs;
using System.Collections.Generic;

namespace OBBEZA.Suggestions.EventHandlers.SuggestionsEventReceiver
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class SuggestionsEventReceiver : SPItemEventReceiver
    {
        #region Overridden Events
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
            // Feed work is queued rather than done inline, so adding an item does not wait on
            // profile and feed calls.
            ScheduleWorkItem(properties);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Adds work item to the SharePoint timer job, so the entry is processed at the next interval
        /// </summary>
        /// <param name="properties">SPItemEventProperties</param>
        private void ScheduleWorkItem(SPItemEventProperties properties)
        {
            // Values are copied from the event properties before elevation. The elevated block
            // opens its own SPSite from siteId.
            Guid siteId = properties.SiteId;
            Guid webId = properties.Web.ID;
            Guid listId = properties.ListId;
            int itemId = properties.ListItemId;
            Guid itemUniqueId = properties.ListItem.UniqueId;
            int currentUserId = properties.CurrentUserId;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteId))
                {
                    // Add work item to site queue but to a particular webId so jobs can find it
                    site.AddWorkItem(Guid.NewGuid(), DateTime.Now.ToUniversalTime(), SuggestionsActivityJobDefinition.WorkItemTypeId, webId, listId, itemId, true, itemUniqueId, itemUniqueId, currentUserId, null, "", Guid.Empty);
                }
            });
        }
        #endregion
    }
}
