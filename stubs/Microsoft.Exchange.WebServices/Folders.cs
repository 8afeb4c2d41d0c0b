// Stand-in for the EWS Managed API's folders, views and search filters, over the mail store folder (see Service.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName
    {
        Root,
        MsgFolderRoot,
        Inbox,
        SentItems,
        PublicFoldersRoot
    }

    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    public enum LogicalOperator
    {
        And,
        Or
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            FolderName = folderName;
            Mailbox = mailbox;
        }

        public WellKnownFolderName FolderName { get; private set; }

        public Mailbox Mailbox { get; private set; }
    }

    public class PropertyDefinition
    {
        internal PropertyDefinition(string name, Func<Item, object> get)
        {
            Name = name;
            Get = get;
        }

        public string Name { get; private set; }

        internal Func<Item, object> Get { get; private set; }
    }

    public class PropertySet
    {
        /// <summary>
        /// Both constructors ignore their arguments, so a view or a load always gets every
        /// property. EWS's PropertySet keeps the base set and the added properties and limits what
        /// a request returns to them.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties)
        {
        }

        public PropertySet(params PropertyDefinition[] additionalProperties)
        {
        }
    }

    public abstract class PagedView
    {
        protected PagedView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }

        public int Offset { get; set; }

        public PropertySet PropertySet { get; set; }

        internal List<T> Page<T>(List<T> all, out bool moreAvailable)
        {
            moreAvailable = Offset + PageSize < all.Count;
            return all.Skip(Offset).Take(PageSize).ToList();
        }
    }

    public class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize)
        {
        }
    }

    public class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize)
        {
        }
    }

    public class FindItemsResults<T> : IEnumerable<T> where T : Item
    {
        internal FindItemsResults(List<T> items, int totalCount, bool moreAvailable)
        {
            Items = new Collection<T>(items);
            TotalCount = totalCount;
            MoreAvailable = moreAvailable;
        }

        public Collection<T> Items { get; private set; }

        public int TotalCount { get; private set; }

        public bool MoreAvailable { get; private set; }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        internal FindFoldersResults(List<Folder> folders, int totalCount, bool moreAvailable)
        {
            Folders = new Collection<Folder>(folders);
            TotalCount = totalCount;
            MoreAvailable = moreAvailable;
        }

        public Collection<Folder> Folders { get; private set; }

        public int TotalCount { get; private set; }

        public bool MoreAvailable { get; private set; }

        public IEnumerator<Folder> GetEnumerator()
        {
            return Folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Item item);

        /// <summary>Compares a property of an item with a value; null when they cannot be compared</summary>
        internal static int? Compare(PropertyDefinition property, Item item, object value)
        {
            object actual = property.Get(item);
            if (actual == null || value == null)
            {
                return null;
            }
            if (actual is string)
            {
                return string.Compare((string)actual, value.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            return ((IComparable)actual).CompareTo(Convert.ChangeType(value, actual.GetType()));
        }

        /// <summary>Compares a property of the item with a value</summary>
        public abstract class RelationalFilter : SearchFilter
        {
            private PropertyDefinition property;
            private object value;
            private Func<int?, bool> test;

            internal RelationalFilter(PropertyDefinition propertyDefinition, object value_, Func<int?, bool> test_)
            {
                property = propertyDefinition;
                value = value_;
                test = test_;
            }

            internal override bool Matches(Item item)
            {
                return test(Compare(property, item, value));
            }
        }

        public class IsEqualTo : RelationalFilter
        {
            public IsEqualTo(PropertyDefinition propertyDefinition, object value) : base(propertyDefinition, value, c => c == 0)
            {
            }
        }

        public class IsNotEqualTo : RelationalFilter
        {
            public IsNotEqualTo(PropertyDefinition propertyDefinition, object value) : base(propertyDefinition, value, c => c != 0)
            {
            }
        }

        public class IsGreaterThanOrEqualTo : RelationalFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinition propertyDefinition, object value) : base(propertyDefinition, value, c => c >= 0)
            {
            }
        }

        public class IsLessThanOrEqualTo : RelationalFilter
        {
            public IsLessThanOrEqualTo(PropertyDefinition propertyDefinition, object value) : base(propertyDefinition, value, c => c <= 0)
            {
            }
        }

        public class SearchFilterCollection : SearchFilter
        {
            private LogicalOperator logicalOperator;
            private List<SearchFilter> filters = new List<SearchFilter>();

            public SearchFilterCollection(LogicalOperator logicalOperator_)
            {
                logicalOperator = logicalOperator_;
            }

            public int Count
            {
                get { return filters.Count; }
            }

            public void Add(SearchFilter searchFilter)
            {
                filters.Add(searchFilter);
            }

            internal override bool Matches(Item item)
            {
                return logicalOperator == LogicalOperator.And ? filters.All(f => f.Matches(item)) : filters.Any(f => f.Matches(item));
            }
        }
    }

    public class Folder
    {
        private ExchangeService service;
        private string path;

        internal Folder(ExchangeService service_, string path_)
        {
            service = service_;
            path = path_;
            if (!Directory.Exists(path))
            {
                throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store: " + path);
            }
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return new Folder(service, service.FolderPath(name, null));
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            return new Folder(service, service.FolderPath(id.FolderName, id.Mailbox == null ? null : id.Mailbox.Address));
        }

        public string DisplayName
        {
            get { return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)); }
        }

        public int ChildFolderCount
        {
            get { return Directory.GetDirectories(path).Length; }
        }

        public string FolderClass
        {
            // This stub always returns "IPF.Note", whatever the folder holds. In EWS each folder
            // reports its own class, so a calendar gives IPF.Appointment.
            get { return "IPF.Note"; }
        }

        public FindFoldersResults FindFolders(FolderView view)
        {
            List<Folder> all = Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Folder(service, d)).ToList();
            bool more;
            List<Folder> page = view.Page(all, out more);
            return new FindFoldersResults(page, all.Count, more);
        }

        public FindItemsResults<Item> FindItems(ItemView view)
        {
            return FindItems(null, view);
        }

        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            List<Item> all = Directory.GetFiles(path, "*.eml").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Item.FromFile(service, f)).Where(item => searchFilter == null || searchFilter.Matches(item)).ToList();
            bool more;
            List<Item> page = view.Page(all, out more);
            return new FindItemsResults<Item>(page, all.Count, more);
        }
    }
}
