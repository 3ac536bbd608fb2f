/*
 * These tests cover the two feature receivers and the item receiver. Adding an item must queue one
 * work item that points at that item. Activating the farm feature must register one activity
 * application, type and template, and deactivating it must remove all three. Activating the web
 * application feature must leave one 15-minute job, and deactivating it must delete the job. Each
 * test first builds a TestFarm, which installs a fresh SPFarm.Local that the receivers are handed
 * through TestFarm.On.
 */
using System.Linq;
using System.Resources;
using Microsoft.Office.Server.ActivityFeed;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using OBBEZA.Suggestions.Features.Farm_Suggestions;
using OBBEZA.Suggestions.Features.WebApp_Suggestions;
using OBBEZA.Suggestions.TimerJobs;
using Xunit;
using Suggestion = OBBEZA.Suggestions.SuggestionsActivityFeedConstants.ActivityType.Suggestion;

namespace OBBEZA.Suggestions.Tests
{
    public class FeatureAndReceiverTests
    {
        [Fact]
        public void ItemAddedQueuesOneWorkItemForTheItem()
        {
            TestFarm farm = new TestFarm();
            // TestFarm.Add calls SuggestionsEventReceiver.ItemAdded itself, so the work item comes
            // only from that call and not from running any job.
            SPListItem item = farm.Add(@"contoso\ana", "Longer lunch");

            // Single fails on zero work items or on more than one, so a receiver that queued the
            // item twice would fail the test.
            SPWorkItem workItem = farm.WebApp.ContentDatabases[0].WorkItems.Single();
            Assert.Equal(SuggestionsActivityJobDefinition.WorkItemTypeId, workItem.WorkItemType);
            Assert.Equal(farm.Site.ID, workItem.SiteId);
            Assert.Equal(farm.Site.RootWeb.ID, workItem.WebId);
            Assert.Equal(farm.List.ID, workItem.ParentId);
            // The work item locates the item by site, root web, list and the item's UniqueId,
            // which is a GUID rather than the list item ID.
            Assert.Equal(item.UniqueId, workItem.ItemGuid);
        }

        [Fact]
        public void FarmActivationRegistersTheActivityTypeOnce()
        {
            // The farm object is thrown away; it is built only so that SPFarm.Local is replaced
            // before activation.
            new TestFarm();
            // The resource base name is the assembly's Resources namespace followed by the
            // ResourceFile constant, the same file the type and template name in their LocString
            // properties.
            ResourceManager resources = new ResourceManager("OBBEZA.Suggestions.Resources." + SuggestionsActivityFeedConstants.ResourceFile,
                typeof(Farm_SuggestionsEventReceiver).Assembly);
            // The second activation checks that registering again finds the existing application,
            // type and template instead of adding copies, since each Single would fail on a
            // duplicate.
            for (int activation = 0; activation < 2; activation++)
            {
                new Farm_SuggestionsEventReceiver().FeatureActivated(TestFarm.On(SPFarm.Local));

                ActivityApplication application = new ActivityManager().ActivityApplications.Single();
                Assert.Equal(SuggestionsActivityFeedConstants.ActivityApplication, application.Name);
                ActivityType type = application.ActivityTypes.Single();
                Assert.Equal(Suggestion.ItemAdded, type.ActivityTypeName);
                Assert.Equal(SuggestionsActivityFeedConstants.ResourceFile, type.ActivityTypeNameLocStringResourceFile);
                Assert.Equal(Suggestion.ItemAddedDisplay, type.ActivityTypeNameLocStringName);
                ActivityTemplate template = type.ActivityTemplates.Single();
                Assert.False(template.IsMultivalued);
                Assert.Equal(SuggestionsActivityFeedConstants.ResourceFile, template.TitleFormatLocStringResourceFile);
                Assert.Equal(Suggestion.ItemAddedSVTemplate, template.TitleFormatLocStringName);
                Assert.NotNull(resources.GetString(type.ActivityTypeNameLocStringName));
                // The template's title format must exist in the resources and hold the {Publisher}
                // placeholder.
                Assert.Contains("{Publisher}", resources.GetString(template.TitleFormatLocStringName));
            }
        }

        [Fact]
        public void FarmDeactivationRemovesTemplateTypeAndApplication()
        {
            new TestFarm();
            Farm_SuggestionsEventReceiver receiver = new Farm_SuggestionsEventReceiver();
            receiver.FeatureActivated(TestFarm.On(SPFarm.Local));
            ActivityApplication application = new ActivityManager().ActivityApplications.Single();
            // The application and type are captured before deactivation, so the asserts below
            // check that those same objects were emptied and not just replaced.
            ActivityType type = application.ActivityTypes.Single();

            receiver.FeatureDeactivating(TestFarm.On(SPFarm.Local));

            Assert.Empty(type.ActivityTemplates);
            Assert.Empty(application.ActivityTypes);
            Assert.Empty(new ActivityManager().ActivityApplications);
        }

        [Fact]
        public void WebAppActivationLeavesOneFifteenMinuteJob()
        {
            // With two application servers and a web front end, activation still leaves a single
            // job for the web application, not one per server.
            TestFarm farm = new TestFarm(SPServerRole.Application, SPServerRole.Application, SPServerRole.WebFrontEnd);
            for (int activation = 0; activation < 2; activation++)
            {
                // The job is read back after each of the two activations, so a repeated activation
                // must replace or keep the job rather than add a second one.
                new WebApp_SuggestionsEventReceiver().FeatureActivated(TestFarm.On(farm.WebApp));

                SPJobDefinition job = farm.WebApp.JobDefinitions.Single();
                Assert.IsType<SuggestionsActivityJobDefinition>(job);
                Assert.Equal(SuggestionsActivityFeedConstants.SuggestionsActivityFeedTimerJob, job.Name);
                // Assert.IsType returns the schedule cast to SPMinuteSchedule, which lets the test
                // check its 15-minute interval.
                Assert.Equal(15, Assert.IsType<SPMinuteSchedule>(job.Schedule).Interval);
            }
        }

        [Fact]
        public void WebAppDeactivationDeletesTheJob()
        {
            TestFarm farm = new TestFarm();
            WebApp_SuggestionsEventReceiver receiver = new WebApp_SuggestionsEventReceiver();
            receiver.FeatureActivated(TestFarm.On(farm.WebApp));

            receiver.FeatureDeactivating(TestFarm.On(farm.WebApp));

            Assert.Empty(farm.WebApp.JobDefinitions);
        }
    }
}
