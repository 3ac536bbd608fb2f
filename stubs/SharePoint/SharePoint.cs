// Stand-in for SharePoint Server 2010 (namespace Microsoft.SharePoint), not the product: an
// in-memory object model written from what this solution calls, so that its code can run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Office.Server.ActivityFeed;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// The stand-in has a single identity, so the code runs as it is.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    /// <summary>
    /// The farm's one user profile service: its profiles and registered activity applications.
    /// </summary>
    public class SPServiceContext
    {
        internal readonly List<UserProfile> Profiles = new List<UserProfile>();
        internal readonly ActivityApplicationCollection ActivityApplications = new ActivityApplicationCollection();

        public static SPServiceContext Current
        {
            // This gives the farm's context whenever SPFarm.Local is set, while SharePoint gives
            // null outside a request context.
            get { return SPFarm.Local == null ? null : SPFarm.Local.ServiceContext; }
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            return site.WebApplication.Farm.ServiceContext;
        }
    }

    public class SPUser
    {
        public SPUser(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }
    }

    public class SPSite : IDisposable
    {
        /// <summary>
        /// Opens a site collection of the local farm again by its id.
        /// </summary>
        public SPSite(Guid id)
        {
            SPSite stored;
            if (SPFarm.Local == null || !SPFarm.Local.Sites.TryGetValue(id, out stored))
                throw new System.IO.FileNotFoundException("No site collection has the id " + id);
            ID = id;
            Url = stored.Url;
            WebApplication = stored.WebApplication;
            RootWeb = stored.RootWeb;
        }

        /// <summary>
        /// Creates a site collection with its root web in a web application of the local farm.
        /// </summary>
        public SPSite(SPWebApplication webApplication, string url)
        {
            ID = Guid.NewGuid();
            Url = url;
            WebApplication = webApplication;
            RootWeb = new SPWeb(this);
            webApplication.Farm.Sites.Add(ID, this);
        }

        public Guid ID { get; private set; }
        public string Url { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPWeb RootWeb { get; private set; }
        public SPUser SystemAccount { get { return new SPUser(@"SHAREPOINT\system"); } }

        public string MakeFullUrl(string serverRelativeUrl)
        {
            return new Uri(new Uri(Url), serverRelativeUrl).ToString();
        }

        public SPWeb OpenWeb(Guid id)
        {
            // Only the root web can be opened here; SharePoint opens any web of the site
            // collection by its id.
            if (id != RootWeb.ID)
                throw new System.IO.FileNotFoundException("No web has the id " + id);
            return RootWeb;
        }

        /// <summary>
        /// Queues a work item in the content database of the site's web application.
        /// </summary>
        public void AddWorkItem(Guid workItemId, DateTime scheduledTime, Guid workItemType, Guid webId, Guid parentId,
            int itemId, bool setItemGuid, Guid itemGuid, Guid batchId, int userId, byte[] binaryPayload,
            string textPayload, Guid processingId)
        {
            // The scheduled time, item id, batch, user and payloads are dropped, so a job sees the
            // item at once; SharePoint keeps them on the work item and hands it to jobs only after
            // its scheduled time.
            WebApplication.ContentDatabases[0].WorkItems.Add(new SPWorkItem
            {
                Id = workItemId, WorkItemType = workItemType, SiteId = ID, WebId = webId, ParentId = parentId,
                ItemGuid = setItemGuid ? itemGuid : Guid.Empty
            });
        }

        /// <summary>
        /// Does nothing, whereas SharePoint releases the site's resources here.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site)
        {
            ID = Guid.NewGuid();
            Site = site;
            Lists = new SPListCollection();
        }

        public Guid ID { get; private set; }
        public SPSite Site { get; private set; }
        public SPListCollection Lists { get; private set; }

        /// <summary>
        /// Does nothing, whereas SharePoint releases the web's resources here.
        /// </summary>
        public void Dispose() { }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[Guid id]
        {
            get
            {
                SPList list = Find(l => l.ID == id);
                if (list == null)
                    throw new ArgumentException("No list has the id " + id);
                return list;
            }
        }
    }

    public class SPList
    {
        private readonly List<SPListItem> items = new List<SPListItem>();

        /// <param name="url">The list's address below its web, such as Lists/Suggestions.</param>
        public SPList(SPWeb parentWeb, string title, string url)
        {
            ID = Guid.NewGuid();
            ParentWeb = parentWeb;
            Title = title;
            Url = url;
            Fields = new SPFieldCollection();
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public string Url { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public bool EnableModeration { get; set; }
        public string DefaultViewUrl { get { return "/" + Url + "/AllItems.aspx"; } }
        public string DefaultDisplayFormUrl { get { return "/" + Url + "/DispForm.aspx"; } }

        /// <summary>
        /// A new item, stored with the next ID by its Update; on a moderated list it awaits approval.
        /// </summary>
        public SPListItem AddItem()
        {
            return new SPListItem(this, EnableModeration ? SPModerationStatusType.Pending : SPModerationStatusType.Approved);
        }

        internal void Store(SPListItem item)
        {
            if (!items.Contains(item))
            {
                items.Add(item);
                item.ID = items.Count;
            }
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            SPListItem item = items.Find(i => i.UniqueId == uniqueId);
            if (item == null)
                throw new ArgumentException("No item has the unique id " + uniqueId);
            return item;
        }
    }

    /// <summary>
    /// Only two moderation states exist here; SharePoint also has Denied, Draft and Scheduled.
    /// </summary>
    public enum SPModerationStatusType
    {
        Approved,
        Pending
    }

    public enum SPFileLevel
    {
        Published,
        Draft
    }

    public class SPModerationInformation
    {
        public SPModerationStatusType Status { get; set; }
    }

    public class SPListItem
    {
        private readonly Dictionary<Guid, object> values = new Dictionary<Guid, object>();

        internal SPListItem(SPList list, SPModerationStatusType status)
        {
            ParentList = list;
            UniqueId = Guid.NewGuid();
            ModerationInformation = new SPModerationInformation { Status = status };
            Level = SPFileLevel.Published;
        }

        public int ID { get; internal set; }
        public Guid UniqueId { get; private set; }
        public SPList ParentList { get; private set; }
        public SPWeb Web { get { return ParentList.ParentWeb; } }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public SPModerationInformation ModerationInformation { get; private set; }
        public SPFileLevel Level { get; set; }
        public string Title { get { return this[SPBuiltInFieldId.Title] as string; } }
        public string DisplayName { get { return Title; } }

        public object this[Guid fieldId]
        {
            get
            {
                object value;
                return values.TryGetValue(fieldId, out value) ? value : null;
            }
            set
            {
                if (!Fields.Contains(fieldId))
                    throw new ArgumentException("The list has no field with the id " + fieldId);
                values[fieldId] = value;
            }
        }

        public void Update()
        {
            // Only stores the item, whereas SharePoint's Update also runs the list's item event
            // receivers such as ItemAdded, which Program calls itself.
            ParentList.Store(this);
        }
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid Author = new Guid("0c4d0e3e-5b0a-4d7c-9a4e-8f3a6e2b1d01");
        public static readonly Guid Title = new Guid("0c4d0e3e-5b0a-4d7c-9a4e-8f3a6e2b1d02");
        public static readonly Guid Last_x0020_Modified = new Guid("0c4d0e3e-5b0a-4d7c-9a4e-8f3a6e2b1d03");
    }

    public class SPFieldCollection : List<SPField>
    {
        public bool Contains(Guid id)
        {
            return Exists(f => f.Id == id);
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = Find(f => f.Id == id);
                if (field == null)
                    throw new ArgumentException("No field has the id " + id);
                return field;
            }
        }
    }

    public class SPField
    {
        public SPField(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(Guid id) : base(id) { }

        /// <summary>
        /// Rich text as plain text: line and paragraph ends become line breaks, other tags go and
        /// entities are decoded.
        /// </summary>
        public string GetFieldValueAsText(object value)
        {
            string html = Regex.Replace(Convert.ToString(value), @"<br\s*/?>|</(p|div)>", "\n", RegexOptions.IgnoreCase);
            return HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
        }
    }

    /// <summary>
    /// A person field's value, written as "id;#login".
    /// </summary>
    public class SPFieldUserValue
    {
        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            int separator = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            if (separator < 0)
                throw new FormatException("A user value reads id;#login: " + fieldValue);
            int.Parse(fieldValue.Substring(0, separator)); // the id must be a number
            User = new SPUser(fieldValue.Substring(separator + 2));
        }

        public SPUser User { get; private set; }
    }

    public class SPItemEventProperties
    {
        public Guid SiteId { get; set; }
        public SPWeb Web { get; set; }
        public Guid ListId { get; set; }
        public int ListItemId { get; set; }
        public SPListItem ListItem { get; set; }
        public int CurrentUserId { get; set; }
    }

    public abstract class SPItemEventReceiver
    {
        public virtual void ItemAdded(SPItemEventProperties properties) { }
    }

    public class SPFeature
    {
        /// <summary>
        /// The farm, web application or web that the feature is activated on.
        /// </summary>
        public object Parent { get; set; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPWorkItem
    {
        public Guid Id { get; internal set; }
        public Guid WorkItemType { get; internal set; }
        public Guid SiteId { get; internal set; }
        public Guid WebId { get; internal set; }
        public Guid ParentId { get; internal set; }
        public Guid ItemGuid { get; internal set; }
    }

    /// <summary>
    /// Work items fetched from a content database's queue; deleting one takes it out of the queue.
    /// </summary>
    public class SPWorkItemCollection
    {
        private readonly SPContentDatabase database;
        internal readonly List<SPWorkItem> Items;

        internal SPWorkItemCollection(SPContentDatabase database, List<SPWorkItem> items)
        {
            this.database = database;
            Items = items;
        }

        public int Count { get { return Items.Count; } }

        public SPWorkItem this[int index] { get { return Items[index]; } }

        /// <summary>
        /// The work items of one site and web within a range of this collection.
        /// </summary>
        public SPWorkItemCollection SubCollection(SPSite site, SPWeb web, uint startIndex, uint count)
        {
            return new SPWorkItemCollection(database, Items.Skip((int)startIndex).Take((int)count)
                .Where(w => w.SiteId == site.ID && w.WebId == web.ID).ToList());
        }

        public void DeleteWorkItem(Guid workItemId)
        {
            if (Items.RemoveAll(w => w.Id == workItemId) > 0)
                database.WorkItems.RemoveAll(w => w.Id == workItemId);
        }
    }
}
