using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Server.ActivityFeed;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using OBBEZA.Suggestions.EventHandlers.SuggestionsEventReceiver;
using OBBEZA.Suggestions.Features.Farm_Suggestions;
using OBBEZA.Suggestions.Features.WebApp_Suggestions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBBEZA.Suggestions.Tests
{
    /// <summary>
    /// Plays the host: a new farm on the stand-in with the Suggestions list and the profile service.
    /// </summary>
    internal class TestFarm
    {
        /// <summary>
        /// The body field and each item's body value both use this id.
        /// </summary>
        public static readonly Guid BodyFieldId = new Guid("66aef3d9-580d-4252-a6d9-b2690e6179ba");
        public readonly SPWebApplication WebApp;
        public readonly SPSite Site;
        public readonly SPList List;
        public readonly UserProfileManager Profiles;

        public TestFarm(params SPServerRole[] roles)
        {
            SPFarm.Local = new SPFarm();
            // When no roles are given, the farm gets one single-server machine.
            SPFarm.Local.Servers.AddRange((roles.Length > 0 ? roles : new[] { SPServerRole.SingleServer }).Select(r => new SPServer(r)));
            WebApp = new SPWebApplication();
            Site = new SPSite(WebApp, "http://intranet");
            // Moderation is on, so an item's approval status decides whether the job publishes it.
            List = new SPList(Site.RootWeb, "Suggestions", "Lists/Suggestions") { EnableModeration = true };
            List.Fields.AddRange(new[] { new SPField(SPBuiltInFieldId.Title), new SPField(SPBuiltInFieldId.Author),
                new SPField(SPBuiltInFieldId.Last_x0020_Modified), new SPFieldMultiLineText(BodyFieldId) });
            Site.RootWeb.Lists.Add(List);
            Profiles = new UserProfileManager(SPServiceContext.Current);
        }

        public static SPFeatureReceiverProperties On(object parent)
        {
            return new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = parent } };
        }

        public void Colleagues(string login, params string[] colleagues)
        {
            // Missing profiles, for the login or for its colleagues, are created on demand. The
            // link goes one way only, and repeating a pair adds it to the list a second time.
            Profile(login).Colleagues.AddRange(colleagues.Select(Profile));
        }

        private UserProfile Profile(string login)
        {
            // This gets the profile if it exists and creates it otherwise, since GetUserProfile
            // throws for an unknown login and CreateUserProfile throws for a known one.
            return Profiles.UserExists(login) ? Profiles.GetUserProfile(login) : Profiles.CreateUserProfile(login);
        }

        public SPListItem Add(string author, string title, string body = "A body", bool approved = true)
        {
            SPListItem item = List.AddItem();
            item[SPBuiltInFieldId.Title] = title;
            // The author is stored as a lookup value in the id;#name form, and id 7 matches the
            // CurrentUserId passed to the receiver.
            item[SPBuiltInFieldId.Author] = "7;#" + author;
            // The modified time is fixed so that every run writes the same value.
            item[SPBuiltInFieldId.Last_x0020_Modified] = new DateTime(2026, 12, 1, 9, 30, 0);
            item[BodyFieldId] = body;
            // An item that is not approved keeps its default moderation status.
            if (approved)
                item.ModerationInformation.Status = SPModerationStatusType.Approved;
            // The item is saved before the receiver runs, so the properties carry its assigned ID.
            item.Update();
            new SuggestionsEventReceiver().ItemAdded(new SPItemEventProperties
            {
                SiteId = Site.ID, Web = Site.RootWeb, ListId = List.ID, ListItemId = item.ID, ListItem = item, CurrentUserId = 7
            });
            return item;
        }

        /// <summary>
        /// Activates both features and runs the job definitions that the web application holds.
        /// </summary>
        public void RunJobs()
        {
            new Farm_SuggestionsEventReceiver().FeatureActivated(On(SPFarm.Local));
            new WebApp_SuggestionsEventReceiver().FeatureActivated(On(WebApp));
            // The jobs are copied into a list so the loop does not walk the live collection while
            // they run.
            foreach (SPJobDefinition job in WebApp.JobDefinitions.ToList())
                job.Execute();
        }

        public List<ActivityEvent> Feed(string login)
        {
            // An unknown login throws ArgumentException here instead of giving an empty feed.
            return Profiles.GetUserProfile(login).Feed;
        }

        public string Preview(string body)
        {
            Colleagues(@"contoso\ana", @"contoso\bo");
            Add(@"contoso\ana", "Preview", body);
            RunJobs();
            // Ana's profile gets bo as a colleague and the preview item is added, so bo's feed
            // must hold exactly one event, and its Link2.Value is the preview text.
            return Feed(@"contoso\bo").Single().Link2.Value;
        }
    }
}
