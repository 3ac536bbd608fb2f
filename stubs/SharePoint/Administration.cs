// Stand-in for SharePoint Server 2010 (namespace Microsoft.SharePoint.Administration), not the
// product: the farm, its servers, web applications, content databases and timer job definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        internal readonly Dictionary<Guid, SPSite> Sites = new Dictionary<Guid, SPSite>();
        internal readonly SPServiceContext ServiceContext = new SPServiceContext();

        public SPFarm()
        {
            Servers = new List<SPServer>();
        }

        /// <summary>
        /// The farm that this process belongs to; the host sets it up.
        /// </summary>
        public static SPFarm Local { get; set; }

        public List<SPServer> Servers { get; private set; }
    }

    public enum SPServerRole
    {
        Application,
        SingleServer,
        WebFrontEnd
    }

    public class SPServer
    {
        public SPServer(SPServerRole role)
        {
            Role = role;
        }

        public SPServerRole Role { get; private set; }
    }

    /// <summary>
    /// A web application of the local farm, with one content database.
    /// </summary>
    public class SPWebApplication
    {
        public SPWebApplication()
        {
            Farm = SPFarm.Local;
            JobDefinitions = new List<SPJobDefinition>();
            ContentDatabases = new List<SPContentDatabase> { new SPContentDatabase() };
        }

        public SPFarm Farm { get; private set; }
        public List<SPJobDefinition> JobDefinitions { get; private set; }
        public List<SPContentDatabase> ContentDatabases { get; private set; }
    }

    public class SPContentDatabase
    {
        public SPContentDatabase()
        {
            WorkItems = new List<SPWorkItem>();
        }

        /// <summary>
        /// The queue of work items that the database's sites added.
        /// </summary>
        public List<SPWorkItem> WorkItems { get; private set; }
    }

    public class SPJobState { }

    public abstract class SPSchedule { }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPJobDefinition
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPWebApplication webApplication)
        {
            Name = name;
            WebApplication = webApplication;
        }

        public string Name { get; private set; }
        public virtual string DisplayName { get { return Name; } }
        public SPWebApplication WebApplication { get; private set; }
        public SPSchedule Schedule { get; set; }

        /// <summary>
        /// Stores the definition in its web application; another definition of the same name
        /// there can't be saved over.
        /// </summary>
        public void Update()
        {
            if (WebApplication.JobDefinitions.Any(j => j.Name == Name && j != this))
                throw new SPException("A job definition named " + Name + " already exists in the web application.");
            if (!WebApplication.JobDefinitions.Contains(this))
                WebApplication.JobDefinitions.Add(this);
        }

        public void Delete()
        {
            WebApplication.JobDefinitions.Remove(this);
        }

        /// <summary>
        /// One run, as the timer service starts it on schedule.
        /// </summary>
        public virtual void Execute() { }
    }

    public abstract class SPWorkItemJobDefinition : SPJobDefinition
    {
        protected SPWorkItemJobDefinition() { }

        protected SPWorkItemJobDefinition(string name, SPWebApplication webApplication)
            : base(name, webApplication) { }

        public abstract Guid WorkItemType();

        public virtual int BatchFetchLimit { get { return 100; } }

        /// <summary>
        /// Fetches at most BatchFetchLimit queued work items of WorkItemType() from each content
        /// database of the web application and hands them over.
        /// </summary>
        public override void Execute()
        {
            foreach (SPContentDatabase database in WebApplication.ContentDatabases)
            {
                List<SPWorkItem> batch = database.WorkItems.Where(w => w.WorkItemType == WorkItemType())
                    .Take(BatchFetchLimit).ToList();
                ProcessWorkItems(database, new SPWorkItemCollection(database, batch), new SPJobState());
            }
        }

        protected virtual bool ProcessWorkItems(SPContentDatabase contentDatabase,
            SPWorkItemCollection workItems, SPJobState jobState)
        {
            bool result = true;
            foreach (SPWorkItem workItem in workItems.Items.ToList())
            {
                result &= ProcessWorkItem(contentDatabase, workItems, workItem, jobState);
            }
            return result;
        }

        protected abstract bool ProcessWorkItem(SPContentDatabase contentDatabase,
            SPWorkItemCollection workItems, SPWorkItem workItem, SPJobState jobState);
    }
}
