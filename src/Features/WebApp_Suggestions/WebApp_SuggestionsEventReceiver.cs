using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using OBBEZA.Suggestions.TimerJobs;

namespace OBBEZA.Suggestions.Features.WebApp_Suggestions
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("9ab776f4-b456-4233-a845-cae58d7b53f4")]
    public class WebApp_SuggestionsEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

            // Removing any earlier job first keeps reactivation from leaving a duplicate
            // definition.
            DeleteJobIfExists(webApp);

            // One job is created under this name and web application, on the first application or
            // single-server machine; a second definition of the same name could not be saved.
            foreach(SPServer server in SPFarm.Local.Servers)
            {
                if(server.Role == SPServerRole.Application || server.Role == SPServerRole.SingleServer)
                {
                    SuggestionsActivityJobDefinition suggestionsJob = new SuggestionsActivityJobDefinition(SuggestionsActivityFeedConstants.SuggestionsActivityFeedTimerJob, webApp);
                    suggestionsJob.Schedule = GetSchedule();
                    suggestionsJob.Update();
                    break;
                }
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            base.FeatureDeactivating(properties);

            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

            DeleteJobIfExists(webApp);
        }

        /// <summary>
        /// Runs every 15 minutes, starting at any second within the first minute of the window so
        /// timer load is spread.
        /// </summary>
        private SPMinuteSchedule GetSchedule()
        {
            SPMinuteSchedule schedule = new SPMinuteSchedule();
            schedule.BeginSecond = 0;
            schedule.EndSecond = 59;
            schedule.Interval = 15;

            return schedule;
        }

        /// <summary>
        /// Only the first job with the matching name is deleted; the loop stops there because
        /// deleting while enumerating further would change the collection.
        /// </summary>
        private void DeleteJobIfExists(SPWebApplication webApp)
        {
            foreach (SPJobDefinition jobDef in webApp.JobDefinitions)
            {
                if(jobDef.Name == SuggestionsActivityFeedConstants.SuggestionsActivityFeedTimerJob)
                {
                    jobDef.Delete();
                    break;
                }
            }
        }
    }
}
