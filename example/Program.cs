/*
 * Reads a tab-separated suggestions file and builds an in-memory farm with one site collection and
 * a moderated Suggestions list, and links the colleagues named in the file. It finds every
 * Feature.xml under src/Features, activates the features that have receivers, and collects the
 * ItemAdded receivers that their element manifests register on that list. It then adds each
 * suggestion and calls those receivers, runs each job definition on the web application once,
 * prints each person's feed, and deactivates the features. The order matters: features are
 * activated before any item is added, so their receivers and anything they register are in place;
 * jobs run only after all items exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Server.ActivityFeed;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace OBBEZA.Suggestions.Example
{
    /// <summary>
    /// Plays the SharePoint host's part on the stand-in in stubs/SharePoint: sets a farm up from the
    /// input file, activates the features in src/Features, adds the suggestions through the receivers
    /// that their element manifests register, runs the timer jobs and prints what reached each feed.
    /// Run from the repository's root: dotnet run --project example -- example/suggestions.txt
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Every element looked up in Feature.xml and in the element manifests lives in this
        /// namespace; without it Descendants and Element find nothing.
        /// </summary>
        private static readonly XNamespace SharePointNamespace = "http://schemas.microsoft.com/sharepoint/";
        /// <summary>
        /// The same id is used to add the body field and to set its value, because setting a field
        /// that the list lacks throws.
        /// </summary>
        private static readonly Guid BodyFieldId = new Guid("66aef3d9-580d-4252-a6d9-b2690e6179ba");

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <suggestions file>");
                // A wrong argument count exits with code 2; a successful run returns 0.
                return 2;
            }
            // Blank lines and lines whose first character is # are skipped, and each other line is
            // split on tabs with the record kind first; for example
            // "suggestion\tbob\tApproved\tIdea\tText" gives a login, a status, a title and a body
            // at indexes 1 to 4.
            List<string[]> lines = File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('\t')).ToList();

            // This must come before the web application is built, since its constructor takes
            // SPFarm.Local as its farm, and before the service context is read.
            SPFarm.Local = new SPFarm();
            SPFarm.Local.Servers.Add(new SPServer(SPServerRole.SingleServer));
            SPWebApplication webApplication = new SPWebApplication();
            SPSite site = new SPSite(webApplication, "http://intranet");
            // With moderation on, AddItem gives Pending items unless a line marks them Approved.
            SPList list = new SPList(site.RootWeb, "Suggestions", "Lists/Suggestions") { EnableModeration = true };
            list.Fields.AddRange(new[] { new SPField(SPBuiltInFieldId.Title), new SPField(SPBuiltInFieldId.Author),
                new SPField(SPBuiltInFieldId.Last_x0020_Modified), new SPFieldMultiLineText(BodyFieldId) });
            site.RootWeb.Lists.Add(list);

            // Looks a login up and creates its profile only when none exists, so a login named on
            // several lines ends up with one profile.
            UserProfileManager profiles = new UserProfileManager(SPServiceContext.Current);
            Func<string, UserProfile> profile = login =>
                profiles.UserExists(login) ? profiles.GetUserProfile(login) : profiles.CreateUserProfile(login);
            // The first login gets the rest as colleagues, in one direction only:
            // "colleagues\talice\tbob\tcarol" adds bob and carol to alice's colleagues, not alice
            // to theirs.
            foreach (string[] line in lines.Where(l => l[0] == "colleagues"))
                profile(line[1]).Colleagues.AddRange(line.Skip(2).Select(profile));

            // The host activates each feature on its scope's object and registers its elements' receivers.
            Dictionary<string, object> parents = new Dictionary<string, object>
            {
                { "Farm", SPFarm.Local }, { "WebApplication", webApplication }, { "Web", site.RootWeb }
            };
            List<Tuple<SPFeatureReceiver, SPFeatureReceiverProperties>> activated = new List<Tuple<SPFeatureReceiver, SPFeatureReceiverProperties>>();
            List<SPItemEventReceiver> itemAddedReceivers = new List<SPItemEventReceiver>();
            // Sorting makes the activation order independent of the file system; the relative path
            // only resolves when run from the repository root.
            foreach (string featureFile in Directory.GetFiles("src/Features", "Feature.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                XElement feature = XDocument.Load(featureFile).Root;
                // A feature without a receiver is not activated, but its manifests are still read
                // below.
                if (feature.Attribute("ReceiverClass") != null)
                {
                    SPFeatureReceiver receiver = Create<SPFeatureReceiver>((string)feature.Attribute("ReceiverAssembly"), (string)feature.Attribute("ReceiverClass"));
                    // A Scope other than Farm, WebApplication or Web throws KeyNotFoundException
                    // here.
                    SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = parents[(string)feature.Attribute("Scope")] } };
                    receiver.FeatureActivated(properties);
                    // Kept so that each receiver is deactivated at the end with the same
                    // properties it was activated with.
                    activated.Add(Tuple.Create(receiver, properties));
                }
                foreach (XElement manifest in feature.Descendants(SharePointNamespace + "ElementManifest"))
                {
                    // Location is relative to the folder of the feature's file.
                    XDocument elements = XDocument.Load(Path.Combine(Path.GetDirectoryName(featureFile), (string)manifest.Attribute("Location")));
                    // Only registrations with this list's Url (Lists/Suggestions) and Type
                    // ItemAdded count; each gives one receiver instance that is reused for every
                    // item.
                    itemAddedReceivers.AddRange(elements.Descendants(SharePointNamespace + "Receivers")
                        .Where(r => (string)r.Attribute("ListUrl") == list.Url)
                        .Elements(SharePointNamespace + "Receiver")
                        .Where(r => (string)r.Element(SharePointNamespace + "Type") == "ItemAdded")
                        .Select(r => Create<SPItemEventReceiver>((string)r.Element(SharePointNamespace + "Assembly"), (string)r.Element(SharePointNamespace + "Class"))));
                }
            }

            // Counts suggestions, so the nth suggestion's author is written as "n;#login" and its
            // CurrentUserId is n, even when a login repeats.
            int userId = 0;
            foreach (string[] line in lines.Where(l => l[0] == "suggestion"))
            {
                SPListItem item = list.AddItem();
                item[SPBuiltInFieldId.Author] = ++userId + ";#" + line[1];
                item[SPBuiltInFieldId.Title] = line[3];
                item[BodyFieldId] = line[4];
                item[SPBuiltInFieldId.Last_x0020_Modified] = DateTime.Now;
                // Any other status text leaves the item Pending.
                if (line[2] == "Approved")
                    item.ModerationInformation.Status = SPModerationStatusType.Approved;
                // The item gets its ID only when stored, so Update must come before the receivers
                // read ListItemId.
                item.Update();
                foreach (SPItemEventReceiver receiver in itemAddedReceivers)
                {
                    receiver.ItemAdded(new SPItemEventProperties
                    {
                        SiteId = site.ID, Web = site.RootWeb, ListId = list.ID, ListItemId = item.ID, ListItem = item, CurrentUserId = userId
                    });
                }
            }

            // Iterates over a copy, so a job that adds or deletes definitions while running does
            // not break the loop.
            foreach (SPJobDefinition job in webApplication.JobDefinitions.ToList())
            {
                Console.WriteLine("Running job: " + job.DisplayName);
                job.Execute();
            }

            // Every login on a colleagues line, owner or colleague, is listed once; their profiles
            // all exist from the loop above.
            foreach (string login in lines.Where(l => l[0] == "colleagues").SelectMany(l => l.Skip(1)).Distinct())
            {
                UserProfile recipient = profiles.GetUserProfile(login);
                Console.WriteLine("Feed of {0}: {1} event(s)", recipient.AccountName, recipient.Feed.Count);
                foreach (ActivityEvent activity in recipient.Feed)
                {
                    Console.WriteLine("  {0} added \"{1}\" <{2}> to {3} <{4}>: {5}", activity.Publisher.Name, activity.Link2.Name,
                        activity.Link2.Href, activity.Link.Name, activity.Link.Href, activity.Link2.Value);
                }
            }
            // A count above zero means the jobs left work items in the queue.
            Console.WriteLine("Work items still queued: " + webApplication.ContentDatabases.Sum(d => d.WorkItems.Count));

            // Deactivates in the same order the features were activated.
            foreach (Tuple<SPFeatureReceiver, SPFeatureReceiverProperties> feature in activated)
                feature.Item1.FeatureDeactivating(feature.Item2);
            Console.WriteLine("Job definitions left: " + webApplication.JobDefinitions.Count);
            Console.WriteLine("Activity applications left: " + new ActivityManager().ActivityApplications.Count());
            return 0;
        }

        private static T Create<T>(string assembly, string className)
        {
            // The name reads "Class, Assembly"; throwOnError makes an unknown type throw rather
            // than return null, and the cast throws when the class is not a T.
            return (T)Activator.CreateInstance(Type.GetType(className + ", " + assembly, true));
        }
    }
}
