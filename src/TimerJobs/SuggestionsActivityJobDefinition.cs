/*
 * Timer job that takes queued work items of its own type, in batches of up to 50, and turns them
 * into activity events. ProcessWorkItems builds one SuggestionsGatherer for the site of the
 * batch's first work item. It then lets the base class call ProcessWorkItem for each item, and
 * finally has the gatherer create events once for the whole batch. ProcessWorkItem looks up the
 * list item, hands it to that shared gatherer and deletes the work item whatever the outcome.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Diagnostics;
using Microsoft.Office.Server.ActivityFeed;

namespace OBBEZA.Suggestions.TimerJobs
{
    public class SuggestionsActivityJobDefinition
        : SPWorkItemJobDefinition
    {
        public static readonly Guid WorkItemTypeId =
            new Guid("{EB878884-F8FB-4E82-8E6B-5CEDC2FB755A}");
        /// <summary>
        /// Shared across one batch; ProcessWorkItem reads it, so it must be assigned before the
        /// base dispatch runs.
        /// </summary>
        private SuggestionsGatherer gatherer;

        public override Guid WorkItemType()
        {
            return WorkItemTypeId;
        }

        public override int BatchFetchLimit
        {
            get
            {
                return 50;
            }
        }

        public override string DisplayName
        {
            get
            {
                return SuggestionsActivityFeedConstants.SuggestionsActivityFeedTimerJobTitle;
            }
        }

        /// <summary>
        /// Parameterless constructor used by SharePoint when it loads the persisted job definition.
        /// </summary>
        public SuggestionsActivityJobDefinition() { }

        public SuggestionsActivityJobDefinition(string name, SPWebApplication webApplication)
            : base(name, webApplication)
        {
        }


        protected override bool ProcessWorkItems(SPContentDatabase contentDatabase,
            SPWorkItemCollection workItems, SPJobState jobState)
        {
            if (workItems.Count > 0)
            {
                gatherer = new SuggestionsGatherer(workItems[0].SiteId);

                bool result = base.ProcessWorkItems(contentDatabase, workItems, jobState);

                gatherer.CreateActivityEvents();

                return result;
            }
            else
            {
                // An empty batch creates no gatherer and no events.
                return base.ProcessWorkItems(contentDatabase, workItems, jobState);
            }
        }


        protected override bool ProcessWorkItem(SPContentDatabase contentDatabase,
            SPWorkItemCollection workItems, SPWorkItem workItem, SPJobState jobState)
        {
            if (workItem == null)
                throw new ArgumentNullException("workItem");

            try
            {
                using (SPSite site = new SPSite(workItem.SiteId))
                {
                    using (SPWeb web = site.OpenWeb(workItem.WebId))
                    {
                        try
                        {
                            // A missing list or item throws here; the error is swallowed so the
                            // finally block still deletes the work item and it is not retried.
                            SPList list = web.Lists[workItem.ParentId];
                            SPListItem lstItem = list.GetItemByUniqueId(workItem.ItemGuid);
                            gatherer.AddListItemForProcessing(lstItem);
                        }
                        catch(Exception ex)
                        {
                        }
                        finally
                        {
                            SPWorkItemCollection subCollection =
                                workItems.SubCollection(site, web, 0, (uint)workItems.Count);
                            subCollection.DeleteWorkItem(workItem.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Opening the site or web, or deleting the work item, failed.
                return false;
            }

            return true;
        }
    }
}
