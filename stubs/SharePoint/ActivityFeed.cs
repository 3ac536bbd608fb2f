// Stand-in for SharePoint Server 2010 (namespace Microsoft.Office.Server.ActivityFeed), not the
// product: registered activity applications, types and templates, events, and the newsfeeds that
// events are written into.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.ActivityFeed
{
    public class ActivityFeedPermissionDeniedException : Exception
    {
        public ActivityFeedPermissionDeniedException(string message, Exception innerException)
            : base(message, innerException) { }
    }

    /// <summary>
    /// Only Public is defined in this stub. SharePoint's Privacy has further levels.
    /// </summary>
    public enum Privacy
    {
        Public
    }

    public class ActivityManager
    {
        internal readonly SPServiceContext Context;

        public ActivityManager() : this(null, SPServiceContext.Current) { }

        /// <summary>
        /// userProfile is ignored in this stub, whereas SharePoint acts as that profile's user.
        /// </summary>
        public ActivityManager(UserProfile userProfile, SPServiceContext serviceContext)
        {
            if (serviceContext == null)
                throw new UserProfileApplicationNotAvailableException("No user profile service is reachable.");
            Context = serviceContext;
        }

        public ActivityApplicationCollection ActivityApplications { get { return Context.ActivityApplications; } }

        public int MaxEventsPerBatch { get { return 100; } }

        /// <summary>
        /// The stand-in runs every caller with full control of the profile service.
        /// </summary>
        public bool PrepareToAllowSchemaChanges()
        {
            return true;
        }

        internal UserProfile FindProfile(long recordId)
        {
            return Context.Profiles.Find(p => p.RecordId == recordId);
        }
    }

    /// <summary>
    /// What the application, type and template collections share: Commit stores a new entry,
    /// Remove takes it out, and enumeration reads a copy, so entries can be removed meanwhile.
    /// </summary>
    public abstract class ActivityRegistry<T> : IEnumerable<T> where T : ActivityRegistration<T>
    {
        internal readonly List<T> Entries = new List<T>();

        protected T Created(T entry)
        {
            entry.Registry = this;
            return entry;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class ActivityRegistration<T> where T : ActivityRegistration<T>
    {
        internal ActivityRegistry<T> Registry;

        public void Commit()
        {
            if (!Registry.Entries.Contains((T)this))
                Registry.Entries.Add((T)this);
        }

        /// <summary>
        /// Reloads the entry from the store, which in memory is this object itself.
        /// </summary>
        public void Refresh(bool includeChildren) { }

        public void Remove()
        {
            Registry.Entries.Remove((T)this);
        }
    }

    public class ActivityApplicationCollection : ActivityRegistry<ActivityApplication>
    {
        public ActivityApplication this[string name] { get { return Entries.Find(a => a.Name == name); } }

        public ActivityApplication Create(string name)
        {
            return Created(new ActivityApplication { Name = name });
        }
    }

    public class ActivityApplication : ActivityRegistration<ActivityApplication>
    {
        internal ActivityApplication()
        {
            ActivityTypes = new ActivityTypesCollection();
        }

        public string Name { get; internal set; }
        public ActivityTypesCollection ActivityTypes { get; private set; }
    }

    public class ActivityTypesCollection : ActivityRegistry<ActivityType>
    {
        private static long lastTypeId;

        public ActivityType this[string name] { get { return Entries.Find(t => t.ActivityTypeName == name); } }

        public ActivityType Create(string name)
        {
            return Created(new ActivityType { ActivityTypeName = name, ActivityTypeId = ++lastTypeId });
        }
    }

    public class ActivityType : ActivityRegistration<ActivityType>
    {
        internal ActivityType()
        {
            ActivityTemplates = new ActivityTemplatesCollection();
        }

        public long ActivityTypeId { get; internal set; }
        public string ActivityTypeName { get; internal set; }
        public string ActivityTypeNameLocStringResourceFile { get; set; }
        public string ActivityTypeNameLocStringName { get; set; }
        public bool IsPublished { get; set; }
        public bool IsConsolidated { get; set; }
        public ActivityTemplatesCollection ActivityTemplates { get; private set; }
    }

    public class ActivityTemplatesCollection : ActivityRegistry<ActivityTemplate>
    {
        public static string CreateKey(bool isMultivalued)
        {
            return isMultivalued ? "MultiValue" : "SingleValue";
        }

        public ActivityTemplate this[string key] { get { return Entries.Find(t => CreateKey(t.IsMultivalued) == key); } }

        public ActivityTemplate Create(bool isMultivalued)
        {
            return Created(new ActivityTemplate { IsMultivalued = isMultivalued });
        }
    }

    public class ActivityTemplate : ActivityRegistration<ActivityTemplate>
    {
        internal ActivityTemplate() { }

        public string TitleFormatLocStringResourceFile { get; set; }
        public string TitleFormatLocStringName { get; set; }
        public bool IsMultivalued { get; set; }
    }

    public class Entity
    {
        public long Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public class MinimalPerson
    {
        internal readonly UserProfile Profile;

        public MinimalPerson(UserProfile userProfile)
        {
            Profile = userProfile;
        }

        public Entity CreateEntity(ActivityManager activityManager)
        {
            return new Entity { Id = Profile.RecordId, Name = Profile.AccountName };
        }
    }

    public class Link
    {
        public string Name { get; set; }
        public string Href { get; set; }
        public string Value { get; set; }
    }

    public class ActivityEvent
    {
        private static long lastEventId;
        private ActivityManager manager;

        public long ActivityEventId { get; private set; }
        public long ActivityTypeId { get; private set; }
        public string Name { get; set; }
        public int ItemPrivacy { get; set; }
        public Entity Owner { get; set; }
        public Entity Publisher { get; set; }
        public string Value { get; set; }
        public DateTime DateValue { get; set; }
        public DateTime PublishDate { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public Link Link { get; set; }
        public Link Link2 { get; set; }

        public static ActivityEvent CreateActivityEvent(ActivityManager activityManager, long activityTypeId,
            Entity owner, Entity publisher)
        {
            return new ActivityEvent
            {
                manager = activityManager, ActivityTypeId = activityTypeId, Owner = owner, Publisher = publisher
            };
        }

        /// <summary>
        /// Saves the event, which gives it its id; feeds get copies of it through ActivityFeedGatherer.
        /// </summary>
        public void Commit()
        {
            if (ActivityEventId == 0)
                ActivityEventId = ++lastEventId;
        }

        internal ActivityEvent CopyFor(Entity owner)
        {
            ActivityEvent copy = (ActivityEvent)MemberwiseClone();
            copy.Owner = owner;
            return copy;
        }

        internal void WriteToOwnersFeed()
        {
            manager.FindProfile(Owner.Id).Feed.Add(this);
        }
    }

    public static class ActivityFeedGatherer
    {
        /// <summary>
        /// For each given profile record id: that person, and that person's colleagues.
        /// </summary>
        public static void GetUsersColleaguesAndRights(ActivityManager activityManager, List<long> userIds,
            out Dictionary<long, MinimalPerson> owners, out Dictionary<long, List<MinimalPerson>> colleaguesOfOwners)
        {
            owners = new Dictionary<long, MinimalPerson>();
            colleaguesOfOwners = new Dictionary<long, List<MinimalPerson>>();
            foreach (long id in userIds)
            {
                UserProfile profile = activityManager.FindProfile(id);
                if (profile != null)
                {
                    owners[id] = new MinimalPerson(profile);
                    colleaguesOfOwners[id] = profile.Colleagues.Select(c => new MinimalPerson(c)).ToList();
                }
            }
        }

        /// <summary>
        /// A copy of each event for each of its publisher's given people, with that person as owner,
        /// keyed by the owner's record id.
        /// </summary>
        public static void MulticastActivityEvents(ActivityManager activityManager, List<ActivityEvent> events,
            Dictionary<long, List<MinimalPerson>> peopleOfPublishers, out Dictionary<long, List<ActivityEvent>> eventsOfOwners)
        {
            eventsOfOwners = new Dictionary<long, List<ActivityEvent>>();
            foreach (ActivityEvent activityEvent in events)
            {
                List<MinimalPerson> people;
                if (!peopleOfPublishers.TryGetValue(activityEvent.Publisher.Id, out people))
                    continue;
                foreach (MinimalPerson person in people)
                {
                    Entity owner = person.CreateEntity(activityManager);
                    List<ActivityEvent> owned;
                    if (!eventsOfOwners.TryGetValue(owner.Id, out owned))
                        eventsOfOwners[owner.Id] = owned = new List<ActivityEvent>();
                    owned.Add(activityEvent.CopyFor(owner));
                }
            }
        }

        public static void CollectActivityEventsToConsolidate(Dictionary<long, List<ActivityEvent>> eventsOfOwners,
            out List<ActivityEvent> events)
        {
            events = eventsOfOwners.Values.SelectMany(owned => owned).ToList();
        }

        /// <summary>
        /// Writes count events from startIndex on into their owners' feeds.
        /// </summary>
        public static void BatchWriteActivityEvents(List<ActivityEvent> events, int startIndex, int count)
        {
            foreach (ActivityEvent activityEvent in events.GetRange(startIndex, count))
            {
                activityEvent.WriteToOwnersFeed();
            }
        }
    }
}
