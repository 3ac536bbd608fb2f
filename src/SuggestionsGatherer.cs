/*
 * Turns published SharePoint list items into public item-added activity feed events and sends each
 * one to the people returned as followers of the item's author. The siteId constructor builds,
 * under elevated privileges, a profile manager and an activity manager bound to the process
 * account, and later steps reuse both fields. AddListItemForProcessing converts list items into
 * queued ProcessingItems, then CreateActivityEvents commits one event per item and multicasts it
 * in batches. Events need the activity application, type and template that
 * EnsureActivityApplication creates and RemoveActivityApplication removes through the current
 * service context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.Office.Server.ActivityFeed;
using Microsoft.Office.Server.UserProfiles;

namespace OBBEZA.Suggestions {
    internal class SuggestionsGatherer {

        #region Private members

        /// <summary>
        /// Stays null with the default constructor, and CreateProcessingItemFromListItem calls it
        /// directly, so items can only be added after the siteId constructor has run.
        /// </summary>
        UserProfileManager userProfileManager = null;
        /// <summary>
        /// Bound to the process account's profile by ElevateManagers; used to build entities,
        /// create events and multicast them.
        /// </summary>
        ActivityManager activityManager = null;
        /// <summary>
        /// Filled by AddListItemForProcessing and read by CreateActivityEvents, which also stores
        /// each item's created event back on it.
        /// </summary>
        private List<ProcessingItem> items;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public SuggestionsGatherer()
        {
            // Leaves both managers null; the application setup and removal methods still work
            // because they build their own ActivityManager.
            items = new List<ProcessingItem>();
        }

        /// <summary>
        /// The profile service is reached during construction, so a missing profile application
        /// surfaces here as UserProfileApplicationNotAvailableException.
        /// </summary>
        public SuggestionsGatherer(Guid siteId)
        {
            // Create new processing items
            items = new List<ProcessingItem>();

            // Elevate the managers we want
            ElevateManagers(siteId);
        }

        #endregion

        #region Public (test) methods

        /// <summary>
        /// Finds the activity application by name, creating it when schema changes are allowed, and
        /// makes sure its type and template exist. Returns null when there is no current service
        /// context.
        /// </summary>
        public ActivityApplication EnsureActivityApplication()
        {
            ActivityApplication activityApplication = null;

            // Depends on the ambient context: outside a request or service context nothing in the
            // feed is touched and null is returned.
            if (SPServiceContext.Current != null)
            {
                ActivityManager localManager = new ActivityManager();
                // Chooses between the create-and-update path and a read-only lookup.
                if (localManager.PrepareToAllowSchemaChanges())
                {
                    activityApplication = localManager.ActivityApplications[SuggestionsActivityFeedConstants.ActivityApplication];
                    if (activityApplication == null)
                    {
                        activityApplication = localManager.ActivityApplications.Create(SuggestionsActivityFeedConstants.ActivityApplication);
                        // Since we are creating a new activity application, now is the time to also create the types and templates
                        activityApplication.Commit();
                        // Need to make sure it's done before we try to create types (required in RC at least)
                        activityApplication.Refresh(true);
                    }
                    // Always make sure the types and templates exist				
                    CreateActivityTypes(localManager, activityApplication);

                    return activityApplication;
                }
                else
                {
                    // Using Microsoft's approach, we'll try and get the application, we can't update or create without being full trust
                    try
                    {
                        // Read-only path: no types or templates are checked, and the lookup gives
                        // null when the application was never created.
                        return localManager.ActivityApplications[SuggestionsActivityFeedConstants.ActivityApplication];
                    }
                    catch (ActivityFeedPermissionDeniedException exception)
                    {
                        // Keeps the original permission error as the inner exception and adds
                        // guidance on the required rights.
                        throw new ActivityFeedPermissionDeniedException("Must be User Profile Administrator to perform this operation. This is a defect in SP2010 where the user must have 'Full Control' on the profile service application. Add them with this role and run again", exception);
                    }
                }
            }
            else
            {
                return activityApplication;
            }
        }

        /// <summary>
        /// Removes the item-added type, its templates and then the application when schema changes
        /// are allowed. Returns true in every case, including when nothing was removed.
        /// </summary>
        public bool RemoveActivityApplication()
        {
            if (SPServiceContext.Current != null)
            {
                ActivityManager localManager = new ActivityManager();
                // Without schema rights the method removes nothing and still reports true.
                if (localManager.PrepareToAllowSchemaChanges())
                {
                    ActivityApplication activityApplication = localManager.ActivityApplications[SuggestionsActivityFeedConstants.ActivityApplication];
                    if (activityApplication != null)
                    {
                        // A NotImplementedException from either removal is swallowed, so the
                        // application can remain; other exceptions propagate.
                        try
                        {
                            // Remove types first
                            RemoveActivityTypes(localManager, activityApplication);

                            // Remove the application
                            activityApplication.Remove();
                        }
                        catch (NotImplementedException)
                        {
                            // There is no Remove implemented in RC so it will throw this
                        }

                    }
                }
            }
            return true;
        }

        #endregion

        #region Public helper methods

        /// <summary>
        /// Creates the item-added type and its single-value template only when they are missing, so
        /// it can safely be repeated on every EnsureActivityApplication call.
        /// </summary>
        public void CreateActivityTypes(ActivityManager activityManager, ActivityApplication app)
        {
            using (var PerformanceMonitor = new SPMonitoredScope("Executing CreateActivityTypes"))
            {
                if (app != null)
                {
                    // The name lookup yields null when the type does not exist yet, which selects
                    // the create branch.
                    ActivityType activityType = app.ActivityTypes[SuggestionsActivityFeedConstants.ActivityType.Suggestion.ItemAdded];
                    if (activityType == null)
                    {
                        activityType = app.ActivityTypes.Create(SuggestionsActivityFeedConstants.ActivityType.Suggestion.ItemAdded);
                        activityType.ActivityTypeNameLocStringResourceFile = SuggestionsActivityFeedConstants.ResourceFile;
                        activityType.ActivityTypeNameLocStringName = SuggestionsActivityFeedConstants.ActivityType.Suggestion.ItemAddedDisplay;
                        activityType.IsPublished = true;
                        activityType.IsConsolidated = true;
                        activityType.Commit();
                        // Need to make sure it's done before we try creating the templates (required in RC at least)
                        activityType.Refresh(true);
                    }

                    // Make sure single value template exists (if multivalued support is needed the two overloads of Create support the bool IsMultiValue argument)
                    ActivityTemplate template = activityType.ActivityTemplates[ActivityTemplatesCollection.CreateKey(false)];
                    // CreateKey(false) addresses the single-value template; a multi-value
                    // template, if one exists, is neither created nor changed.
                    if (template == null)
                    {
                        template = activityType.ActivityTemplates.Create(false);
                        template.TitleFormatLocStringResourceFile = SuggestionsActivityFeedConstants.ResourceFile;
                        template.TitleFormatLocStringName = SuggestionsActivityFeedConstants.ActivityType.Suggestion.ItemAddedSVTemplate;
                        template.IsMultivalued = false;
                        template.Commit();
                        // Need to make sure it's done before we try to do anything else with the template (required in RC at least)
                        template.Refresh(true);
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of CreateActivityTypes: returns quietly when the type is missing, otherwise
        /// removes each template and then the type.
        /// </summary>
        public void RemoveActivityTypes(ActivityManager activityManager, ActivityApplication app)
        {
            using (var PerformanceMonitor = new SPMonitoredScope("Executing AnnouncementContentProcessor RemoveActivityTypes"))
            {
                if (app != null)
                {
                    ActivityType activityType = app.ActivityTypes[SuggestionsActivityFeedConstants.ActivityType.Suggestion.ItemAdded];
                    if (activityType == null)
                    {
                        return;
                    }

                    // Templates are removed before the type that owns them.
                    foreach (ActivityTemplate template in activityType.ActivityTemplates)
                    {
                        try
                        {
                            // Any failure here is rethrown unchanged and stops the removal before
                            // the type itself is touched.
                            template.Remove();
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }

                    try
                    {
                        // Remove the type
                        activityType.Remove();
                    }
                    catch (NotImplementedException)
                    {
                        // There is no Remove implemented in RC so this will throw this
                    }
                }
            }
        }

        #region AddListItemForProcessing methods

        /// <summary>
        /// Converts the item immediately, while the SPListItem is available, and queues it only
        /// when it passed the approval, publishing and title checks; null results are dropped
        /// without notice.
        /// </summary>
        public virtual void AddListItemForProcessing(SPListItem currentItem)
        {
            ProcessingItem pItem = CreateProcessingItemFromListItem(currentItem);
            if (pItem != null)
            {
                items.Add(pItem);
            }
        }

        #endregion

        #region CreateActivityEvents methods

        /// <summary>
        /// Runs in two phases: every queued item first gets a committed event, then the whole list
        /// is multicast. An empty queue does nothing.
        /// </summary>
        public virtual void CreateActivityEvents()
        {
            if (items.Count > 0)
            {
                foreach (ProcessingItem item in items)
                {
                    // Stored on the item so MulticastPublishedEvents sends exactly this event to
                    // this item's followers.
                    item.ActivityEvent = CreateAddedItemSingleValueActivityEvent(activityManager, item);
                }

                // Send the events to the intersted people
                MulticastPublishedEvents(items, activityManager);
            }
        }
        #endregion

        #region ItemProcessor methods

        /// <summary>
        /// Returns null for items that are unapproved under moderation, not at the published level,
        /// or whose Title lookup throws ArgumentException. Otherwise it copies the fields the event
        /// needs and resolves author, owner, publisher and followers through the profile and
        /// activity managers.
        /// </summary>
        protected virtual ProcessingItem CreateProcessingItemFromListItem(SPListItem currentItem)
        {
            ProcessingItem pItem = new ProcessingItem();

            // Moderation blocks an item only when it is enabled and moderation information exists;
            // an item without that information passes.
            if (currentItem.ParentList.EnableModeration)
            {
                if (currentItem.ModerationInformation != null)
                {
                    if (currentItem.ModerationInformation.Status != SPModerationStatusType.Approved)
                    {
                        // Moderation is enabled but the item is not approved
                        return null;
                    }
                }
            }

            // Draft and checked-out versions are skipped, so only the published version reaches
            // the feed.
            if (currentItem.Level != SPFileLevel.Published)
            {
                // Particular case, even though we are using the event model to get a hook into list items added, when working not published, we will have already added the item
                return null;
            }

            // If we get to here, item has been published and is available in read mode by everyone
            #region Fetch item data

            // Assess who created the item
            if (currentItem.Fields.Contains(SPBuiltInFieldId.Author))
            {
                // The Author value is a lookup string such as 12;#Name that SPFieldUserValue
                // parses; a FormatException leaves Author empty.
                if (currentItem[SPBuiltInFieldId.Author] != null)
                {
                    try
                    {
                        SPFieldUserValue ownerData = new SPFieldUserValue(currentItem.Web, currentItem[SPBuiltInFieldId.Author].ToString());
                        if (ownerData == null)
                        {
                            throw new SPException("Unexpected condition, the Author field could not be cast to SPFieldUserValue for item (SiteId|WebId|ListId|ItemUniqueId): " + currentItem.Web.Site.ID.ToString() + "|" + currentItem.Web.ID.ToString() + "|" + currentItem.ParentList.ID.ToString() + "|" + currentItem.UniqueId.ToString());
                        }

                        // Can't assume the author is always correctly stamped
                        if (ownerData.User.LoginName == currentItem.Web.Site.SystemAccount.LoginName)
                        {
                            // Should never get to here
                            throw new SPException("Expected condition, the user was the System Account for item (SiteId|WebId|ListId|ItemUniqueId): " + currentItem.Web.Site.ID.ToString() + "|" + currentItem.Web.ID.ToString() + "|" + currentItem.ParentList.ID.ToString() + "|" + currentItem.UniqueId.ToString());
                        }

                        if (ownerData.User.LoginName.Contains(@"|"))
                        {
                            SPClaimProviderManager spClaimProviderManager = SPClaimProviderManager.Local;
                            if (spClaimProviderManager != null)
                            {
                                pItem.Author = spClaimProviderManager.DecodeClaim(ownerData.User.LoginName).Value;
                            }
                        }
                        else
                        {
                            pItem.Author = ownerData.User.LoginName;
                        }
                    }
                    catch (FormatException)
                    {
                        pItem.Author = String.Empty;
                    }
                }
            }


            // The body is read from the field with this id; when the list lacks that field or its
            // value is null, the body stays unset.
            var BodyFieldID = new Guid("66aef3d9-580d-4252-a6d9-b2690e6179ba");
            if (currentItem.Fields.Contains(BodyFieldID))
            {
                if (currentItem[BodyFieldID] != null)
                {
                    try
                    {
                        // Only a multiline text field can render the value as text; any other
                        // field type gives an empty body.
                        SPFieldMultiLineText bodyField = currentItem.Fields[BodyFieldID] as SPFieldMultiLineText;
                        if (bodyField != null)
                        {
                            pItem.PlainTextBodyWithHyperlinking = AddHyperlinkingToPlainTextField(bodyField, currentItem[BodyFieldID]);
                        }
                        else
                        {
                            pItem.PlainTextBodyWithHyperlinking = String.Empty;
                        }
                    }
                    catch (FormatException)
                    {
                        pItem.PlainTextBodyWithHyperlinking = String.Empty;
                    }
                }
            }

            if (currentItem.DisplayName != null)
            {
                pItem.DisplayName = currentItem.DisplayName;
            }

            if (currentItem.ParentList != null)
            {
                // Due to MOSS Relative vs. Absolute Link Bug, we'll store the list default view as absolute urls
                if (currentItem.ParentList.ParentWeb != null)
                {
                    if (currentItem.ParentList.ParentWeb.Site != null)
                    {
                        pItem.ParentListDefaultViewUrl = currentItem.ParentList.ParentWeb.Site.MakeFullUrl(currentItem.ParentList.DefaultViewUrl);
                    }
                }
            }

            if (currentItem.ParentList != null)
            {
                // Due to MOSS Relative vs. Absolute Link Bug, we'll store the list display form as absolute urls
                if (currentItem.ParentList.ParentWeb != null)
                {
                    if (currentItem.ParentList.ParentWeb.Site != null)
                    {
                        pItem.ParentListDefaultDisplayFormUrl = currentItem.ParentList.ParentWeb.Site.MakeFullUrl(currentItem.ParentList.DefaultDisplayFormUrl);
                    }
                }
            }
            pItem.Id = currentItem.ID;

            if (currentItem.Fields.Contains(SPBuiltInFieldId.Last_x0020_Modified))
            {
                if (currentItem[SPBuiltInFieldId.Last_x0020_Modified] != null)
                {
                    try
                    {
                        // The value goes through its string form; an unparsable value falls back
                        // to the local current time, and a missing field leaves the default
                        // DateTime.
                        pItem.LastModified = Convert.ToDateTime(currentItem[SPBuiltInFieldId.Last_x0020_Modified].ToString());
                    }
                    catch (FormatException)
                    {
                        pItem.LastModified = DateTime.Now;
                    }
                }
            }

            if (currentItem.ParentList != null)
            {
                pItem.ListId = currentItem.ParentList.ID;
                pItem.ParentListTitle = currentItem.ParentList.Title;
            }

            if (currentItem.Web != null)
            {
                pItem.WebId = currentItem.Web.ID;
            }

            if (currentItem.Web != null)
            {
                if (currentItem.Web.Site != null)
                {
                    pItem.SiteId = currentItem.Web.Site.ID;
                }
            }

            try
            {
                // Unlike the other fields, which fall back to defaults, an ArgumentException here
                // discards the whole item.
                if (currentItem.Fields.Contains(SPBuiltInFieldId.Title))
                {
                    if (currentItem.Title != null)
                    {
                        pItem.Title = currentItem.Title;
                    }
                }
            }
            catch (ArgumentException)
            {
                return null;
            }

            #endregion

            #region Fetch author's associated people

            // If user profile for event creator doesn't exist, create it.
            if (!userProfileManager.UserExists(pItem.Author))
            {
                // Author is the profile key, so an author without a profile gets one created
                // before GetUserProfile below.
                userProfileManager.CreateUserProfile(pItem.Author);
            }

            UserProfile userProfile = userProfileManager.GetUserProfile(pItem.Author);
            // Owner and publisher are both the author, built as two separate entities from the
            // same profile.
            pItem.Owner = new MinimalPerson(userProfile).CreateEntity(activityManager);

            pItem.Publisher = new MinimalPerson(userProfile).CreateEntity(activityManager);

            Dictionary<long, List<MinimalPerson>> ownerFollowers = new Dictionary<long, List<MinimalPerson>>();
            List<MinimalPerson> publishingPeople = new List<MinimalPerson>();
            // Only the publisher's id is queried, so the followers found are those returned for
            // the publisher alone.
            List<long> peopleToNotifyIds = new List<long> { pItem.Publisher.Id };

            Dictionary<long, MinimalPerson> originalIdStrings;
            // Fills ownerFollowers keyed by profile id; only the publisher's entry is read below.
            ActivityFeedGatherer.GetUsersColleaguesAndRights(activityManager, peopleToNotifyIds, out originalIdStrings, out ownerFollowers);

            // When the publisher has no entry, InterestedPeople becomes an empty list rather than
            // null.
            if (ownerFollowers.ContainsKey(pItem.Publisher.Id))
            {
                publishingPeople.AddRange(ownerFollowers[pItem.Publisher.Id]);
            }
            pItem.InterestedPeople = publishingPeople;
            #endregion

            return pItem;
        }

        /// <summary>
        /// Cuts long text near 150 characters without splitting a link, HTML-encodes it and wraps
        /// each URL in an anchor. Example: 200 characters whose only link runs from 140 to 170 are
        /// cut at 170 plus three dots; 200 characters without links are cut at 150 plus three dots.
        /// </summary>
        protected string AddHyperlinkingToPlainTextField(SPFieldMultiLineText ItemBody, Object fieldValue)
        {
            Regex r = new Regex(@"\b(?:(?:https?|ftp|file)://|www\.|ftp\.)[-A-Z0-9+&@#/%=~_|$?!:,.]*[A-Z0-9+&@#/%=~_|$]\b", RegexOptions.IgnoreCase);
            String htmlBodyPhrase = ItemBody.GetFieldValueAsText(fieldValue);
            string body = string.Empty;
            MatchCollection matches = null;

            // Texts of 150 characters or fewer are linked whole and get no ellipsis.
            if (htmlBodyPhrase.Length > 150)
            {
                body = htmlBodyPhrase.Substring(0, 150);
                matches = r.Matches(body);
                if (matches.Count > 0)
                {
                    MatchCollection allMatches = r.Matches(htmlBodyPhrase);
                    // The link is found again in the full text, because in the 150-character cut
                    // it may be only partly matched.
                    int foundIndex = allMatches[matches.Count - 1].Index;
                    int endHyperLink = foundIndex + allMatches[matches.Count - 1].Value.Length;
                    // If the last link ends at or before 150, the body is cut at 150.
                    htmlBodyPhrase = htmlBodyPhrase.Substring(0, Math.Max(endHyperLink, 150)) + "...";
                }
                else
                {
                    htmlBodyPhrase = body + "...";
                }
            }

            // Searched again because the cut and the appended dots change the text and the match
            // positions.
            matches = r.Matches(htmlBodyPhrase);

            StringBuilder builder = new StringBuilder();
            int position = 0;
            foreach (Match m in matches)
            {
                // Plain text and URLs are encoded separately, so markup in the body shows as text
                // while the anchors stay live; the same encoded URL is used as href and as link
                // text.
                builder.Append(SPHttpUtility.HtmlEncode(htmlBodyPhrase.Substring(position, m.Index - position)));
                string encodedUrl = SPHttpUtility.HtmlEncode(m.Value);
                builder.Append("<a href='").Append(encodedUrl).Append("'>").Append(encodedUrl).Append("</a>");
                position = m.Index + m.Length;
            }
            builder.Append(SPHttpUtility.HtmlEncode(htmlBodyPhrase.Substring(position)));

            return builder.ToString();
        }
        #endregion

        #region CreateActivityEvent methods

        /// <summary>
        /// Returns null when the type is not found or the event cannot be created; otherwise the
        /// event is committed here, before any multicast.
        /// </summary>
        protected ActivityEvent CreateAddedItemSingleValueActivityEvent(ActivityManager activityManager, ProcessingItem currentItem)
        {
            using (var PerformanceMonitor = new SPMonitoredScope("Executing CreateAddedItemSingleValueActivityEvent"))
            {
                ActivityType activityType = activityManager.ActivityApplications[SuggestionsActivityFeedConstants.ActivityApplication].ActivityTypes[SuggestionsActivityFeedConstants.ActivityType.Suggestion.ItemAdded];
                if (activityType != null)
                {
                    ActivityEvent ActivityEventSingleValue = ActivityEvent.CreateActivityEvent(activityManager, activityType.ActivityTypeId, currentItem.Owner, currentItem.Publisher);
                    if (ActivityEventSingleValue != null)
                    {
                        // Name is currently treated as the ActivityTypeName, we are creating one type per type of event
                        ActivityEventSingleValue.Name = activityType.ActivityTypeName;

                        // There are no privacy restrictions
                        ActivityEventSingleValue.ItemPrivacy = (int)Privacy.Public;

                        // Define owner and publisher
                        ActivityEventSingleValue.Owner = currentItem.Owner;
                        ActivityEventSingleValue.Publisher = currentItem.Publisher;

                        // Give the event a description so it's not displayed as "[Event Name]: [Datevalue]" in the feed
                        ActivityEventSingleValue.Value = SuggestionsActivityFeedConstants.ActivityType.Suggestion.SuggestionContentTypeValue;

                        // Set the date on the event to be the create or modified date of the item
                        DateTime eventTime = currentItem.LastModified.ToUniversalTime();
                        ActivityEventSingleValue.DateValue = eventTime;
                        ActivityEventSingleValue.PublishDate = eventTime;
                        ActivityEventSingleValue.LastUpdateTime = eventTime;

                        // Hook up the event to the list and to the item
                        Link list = new Link();
                        list.Name = currentItem.ParentListTitle;
                        list.Href = SPHttpUtility.UrlPathEncode(currentItem.ParentListDefaultViewUrl, true);
                        ActivityEventSingleValue.Link = list;

                        Link item = new Link();
                        // The display name takes priority; Title is used only when the display
                        // name is null or empty.
                        if (!String.IsNullOrEmpty(currentItem.DisplayName))
                        {
                            item.Name = currentItem.DisplayName;
                        }
                        else
                        {
                            item.Name = currentItem.Title;
                        }
                        // The item link is the absolute display form URL with the list item id
                        // appended, for example the form URL followed by ?ID=7; Link2 also carries
                        // the linked HTML body as its value.
                        item.Href = SPHttpUtility.UrlPathEncode(currentItem.ParentListDefaultDisplayFormUrl + "?ID=" + currentItem.Id.ToString(), true);
                        item.Value = currentItem.PlainTextBodyWithHyperlinking;
                        ActivityEventSingleValue.Link2 = item;

                        // Write the event
                        ActivityEventSingleValue.Commit();
                        return ActivityEventSingleValue;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

        #region MulticastPublishedEvents methods

        /// <summary>
        /// Multicasts each item's event on its own: the publisher id is mapped to that item's
        /// interested people, the feed library expands this into per-recipient notifications, and
        /// the events to consolidate are written in batches. A null list throws, and an empty list
        /// returns before the manager is checked.
        /// </summary>
        protected virtual void MulticastPublishedEvents(List<ProcessingItem> events, ActivityManager activityManager)
        {
            // Simple sanity check
            if (events == null)
            {
                throw new ArgumentNullException("events is null.");
            }

            // If there's no events, no need to process anything
            if (events.Count == 0)
            {
                return;
            }

            if (activityManager == null)
            {
                throw new ArgumentNullException("activityManager is null.");
            }

            Dictionary<long, List<ActivityEvent>> notifications;

            foreach (ProcessingItem currentItem in events)
            {
                Dictionary<long, List<MinimalPerson>> source = new Dictionary<long, List<MinimalPerson>>();
                // A new map per item keeps one item's followers from receiving another item's
                // event.
                source.Add(currentItem.Publisher.Id, currentItem.InterestedPeople);

                ActivityFeedGatherer.MulticastActivityEvents(activityManager, new List<ActivityEvent> { currentItem.ActivityEvent }, source, out notifications);

                List<ActivityEvent> underlyingEvents;
                // Flattens the per-recipient notifications into the single list of events that
                // WriteEvents stores.
                ActivityFeedGatherer.CollectActivityEventsToConsolidate(notifications, out underlyingEvents);

                // Write results
                WriteEvents(underlyingEvents, activityManager);
            }
        }

        /// <summary>
        /// Writes full batches of MaxEventsPerBatch and then the remainder. With a maximum of 100
        /// and 250 events, the loop writes from index 0 and 100 and the last call writes 50 from
        /// index 200; with exactly 100 the loop is skipped and one call writes all 100; an empty
        /// list still makes one call with a count of 0.
        /// </summary>
        protected virtual void WriteEvents(List<ActivityEvent> events, ActivityManager activityManager)
        {
            int index = 0;
            // Need this here because of a potential padding if the event list count is less than the max batch allowed by the activity manager
            while (index + activityManager.MaxEventsPerBatch < events.Count)
            {
                ActivityFeedGatherer.BatchWriteActivityEvents(events, index, activityManager.MaxEventsPerBatch);
                index += activityManager.MaxEventsPerBatch;
            }

            // Clean-up
            ActivityFeedGatherer.BatchWriteActivityEvents(events, index, events.Count - index);
        }

        #endregion

        #region Private helper methods

        /// <summary>
        /// Inside the elevated block, builds the profile manager for the site's service context,
        /// makes sure the account reported by Environment has a profile, and binds the activity
        /// manager to that profile, so feed writes are made as that account.
        /// </summary>
        protected virtual void ElevateManagers(Guid siteId)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The SPSite is disposed after the block, while the managers built from its
                // context stay in the fields.
                using (SPSite site = new SPSite(siteId))
                {
                    try
                    {
                        SPServiceContext serviceContext = SPServiceContext.GetContext(site);

                        userProfileManager = new UserProfileManager(serviceContext);

                        string systemUser = string.Concat(Environment.UserDomainName, @"\", Environment.UserName);
                        if (!userProfileManager.UserExists(systemUser))
                        {
                            userProfileManager.CreateUserProfile(systemUser);
                        }

                        UserProfile userProfile = userProfileManager.GetUserProfile(systemUser);

                        activityManager = new ActivityManager(userProfile, serviceContext);
                    }
                    catch (UserProfileApplicationNotAvailableException)
                    {
                        // Rethrow to SharePoint
                        throw;
                    }
                }
            });
        }
        #endregion

        #endregion
    }
}
