// Stand-in for SharePoint Server 2010 (namespace Microsoft.Office.Server.UserProfiles), not the
// product: the profiles of the farm's one user profile service.
using System;
using System.Collections.Generic;
using Microsoft.Office.Server.ActivityFeed;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileApplicationNotAvailableException : Exception
    {
        public UserProfileApplicationNotAvailableException(string message) : base(message) { }
    }

    public class UserProfile
    {
        internal UserProfile(string accountName, long recordId)
        {
            AccountName = accountName;
            RecordId = recordId;
            Colleagues = new List<UserProfile>();
            Feed = new List<ActivityEvent>();
        }

        public long RecordId { get; private set; }
        public string AccountName { get; private set; }
        /// <summary>
        /// Colleagues is a plain list here that callers fill directly; in SharePoint Server 2010,
        /// UserProfile.Colleagues is a ColleagueManager instead.
        /// </summary>
        public List<UserProfile> Colleagues { get; private set; }

        /// <summary>
        /// The events written into this person's newsfeed.
        /// </summary>
        public List<ActivityEvent> Feed { get; private set; }
    }

    public class UserProfileManager
    {
        private readonly SPServiceContext context;

        public UserProfileManager(SPServiceContext serviceContext)
        {
            if (serviceContext == null)
                throw new UserProfileApplicationNotAvailableException("No user profile service is reachable.");
            context = serviceContext;
        }

        public bool UserExists(string accountName)
        {
            return Find(accountName) != null;
        }

        public UserProfile CreateUserProfile(string accountName)
        {
            if (UserExists(accountName))
                throw new ArgumentException("A profile exists already for " + accountName);
            // In this stub the record id is the current profile count plus one, not an id the
            // profile database assigns.
            UserProfile profile = new UserProfile(accountName, context.Profiles.Count + 1);
            context.Profiles.Add(profile);
            return profile;
        }

        public UserProfile GetUserProfile(string accountName)
        {
            UserProfile profile = Find(accountName);
            if (profile == null)
                throw new ArgumentException("No profile for " + accountName);
            return profile;
        }

        private UserProfile Find(string accountName)
        {
            return context.Profiles.Find(p => string.Equals(p.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
