/*
 * Holds one list item's details for suggestion processing: its activity event, item, list, site
 * and web identifiers, list title and URLs, author and body text, plus owner, publisher and
 * interested people. It has no logic, so every property, InterestedPeople included, stays null or
 * default until a caller sets it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Server.ActivityFeed;


namespace OBBEZA.Suggestions
{
    public class ProcessingItem
    {
        public ActivityEvent ActivityEvent { get; set; }
        public int Id { get; set; }
        public string Title { get; set; }
        public string DisplayName { get; set; }
        public string Author { get; set; }
        public string PlainTextBodyWithHyperlinking { get; set; }
        public DateTime LastModified { get; set; }
        public Guid ListId { get; set; }
        public string ParentListTitle { get; set; }
        public string ParentListDefaultDisplayFormUrl { get; set; }
        public string ParentListDefaultViewUrl { get; set; }
        public Guid SiteId { get; set; }
        public Guid WebId { get; set; }
        public Entity Owner { get; set; }
        public Entity Publisher { get; set; }
        public List<MinimalPerson> InterestedPeople { get; set; }
    }
}
