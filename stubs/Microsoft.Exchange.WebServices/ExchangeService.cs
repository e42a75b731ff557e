// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data) and for the Exchange or
// Office 365 server behind it: only the members that RemoveDuplicate calls, working on a local
// mailbox store, an XML file named by Url (a file URI). The README describes the store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view)
        {
            return FindFolders(parentFolderName, null, view);
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, SearchFilter searchFilter, FolderView view)
        {
            XDocument store = Load();
            string sAddress = Address(store);
            XElement parent = WellKnownFolder(store, parentFolderName);
            IEnumerable<XElement> folders = view.Traversal == FolderTraversal.Deep ? parent.Descendants("folder") : parent.Elements("folder");
            SearchFilter.IsEqualTo filter = searchFilter as SearchFilter.IsEqualTo;
            return new FindFoldersResults(folders
                .Where(f => filter == null || Equals(Value(f, filter.PropertyDefinition), filter.Value))
                .Take(view.PageSize)
                .Select(f => new Folder(f, sAddress, view.PropertySet)).ToList());
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            XDocument store = Load();
            List<XElement> items = Checked(store, FolderById(store, parentFolderId)).Elements("item").ToList();
            List<Item> page = items.Skip(view.Offset).Take(view.PageSize)
                .Select(i => ((string)i.Attribute("class") ?? "").StartsWith("IPM.Note") ? new EmailMessage(i) : new Item(i)).ToList();
            bool bMore = view.Offset + page.Count < items.Count;
            return new FindItemsResults<Item>(page, bMore, bMore ? view.Offset + page.Count : (int?)null);
        }

        /// <summary>
        /// MoveToDeletedItems moves each item into the mailbox's Deleted Items folder; SoftDelete and
        /// HardDelete take it out of the store.
        /// </summary>
        public ServiceResponseCollection<ServiceResponse> DeleteItems(IEnumerable<ItemId> itemIds, DeleteMode deleteMode, SendCancellationsMode? sendCancellationsMode, AffectedTaskOccurrence? affectedTaskOccurrences)
        {
            XDocument store = Load();
            XElement deletedItems = deleteMode == DeleteMode.MoveToDeletedItems ? WellKnownFolder(store, WellKnownFolderName.DeletedItems) : null;
            XElement mailbox = Mailbox(store);
            ServiceResponseCollection<ServiceResponse> responses = new ServiceResponseCollection<ServiceResponse>();
            foreach (ItemId itemId in itemIds)
            {
                XElement item = mailbox.Descendants("item").FirstOrDefault(i => (string)i.Attribute("id") == itemId.UniqueId);
                item?.Remove();
                deletedItems?.Add(item);
                responses.Add(new ServiceResponse(item == null ? ServiceResult.Error : ServiceResult.Success));
            }
            store.Save(Url.LocalPath);
            return responses;
        }

        internal Folder BindFolder(FolderId id, PropertySet propertySet)
        {
            XDocument store = Load();
            return new Folder(FolderById(store, id), Address(store), propertySet);
        }

        internal Folder BindFolder(WellKnownFolderName name)
        {
            XDocument store = Load();
            return new Folder(WellKnownFolder(store, name), Address(store), null);
        }

        private XDocument Load()
        {
            return XDocument.Load(Url.LocalPath);
        }

        /// <summary>
        /// The signed-in account's address, or the impersonated one; credentials that match no
        /// account of the store give the server's 401.
        /// </summary>
        private string Address(XDocument store)
        {
            XElement account = store.Root.Elements("account").FirstOrDefault(a => Credentials != null && Credentials.Matches(a));
            if (account == null)
            {
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            }
            // This stub accepts any impersonated address whatever the signed-in account is
            // allowed, whereas Exchange answers an impersonation the account has no right to with
            // an error.
            return ImpersonatedUserId != null ? ImpersonatedUserId.Id : (string)account.Attribute("user");
        }

        private XElement Mailbox(XDocument store)
        {
            string sAddress = Address(store);
            return store.Root.Elements("mailbox").FirstOrDefault(m => string.Equals((string)m.Attribute("address"), sAddress, StringComparison.OrdinalIgnoreCase))
                ?? throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
        }

        private XElement WellKnownFolder(XDocument store, WellKnownFolderName name)
        {
            return MailboxFolder(store, f => (string)f.Attribute("wellknown") == name.ToString());
        }

        private XElement FolderById(XDocument store, FolderId id)
        {
            string sAddress = Address(store);
            return MailboxFolder(store, f => sAddress + Path(f) == id.UniqueId);
        }

        private XElement MailboxFolder(XDocument store, Func<XElement, bool> match)
        {
            return Mailbox(store).Descendants("folder").FirstOrDefault(match)
                ?? throw new ServiceResponseException("The specified folder could not be found in the store.");
        }

        /// <summary>
        /// A folder whose errorcount is above zero fails the item search with its error text and
        /// counts it down in the store.
        /// </summary>
        private XElement Checked(XDocument store, XElement folder)
        {
            int iErrors = (int?)folder.Attribute("errorcount") ?? 0;
            if (iErrors > 0)
            {
                folder.SetAttributeValue("errorcount", iErrors - 1);
                store.Save(Url.LocalPath);
                throw new ServiceResponseException((string)folder.Attribute("error"));
            }
            return folder;
        }

        /// <summary>
        /// The folder-path property (0x66B5): each folder name from the mailbox down, preceded by
        /// U+FFFE.
        /// </summary>
        internal static string Path(XElement folder)
        {
            return string.Concat(folder.AncestorsAndSelf("folder").Reverse().Select(f => "\uFFFE" + (string)f.Attribute("name")));
        }

        internal static object Value(XElement folder, PropertyDefinitionBase definition)
        {
            ExtendedPropertyDefinition extended = definition as ExtendedPropertyDefinition;
            if (definition == FolderSchema.DisplayName)
            {
                return (string)folder.Attribute("name");
            }
            if (extended?.Tag == 0x10F4)
            {
                return (bool?)folder.Attribute("hidden") ?? false;
            }
            return extended?.Tag == 0x66B5 ? Path(folder) : null;
        }
    }

    public abstract class ExchangeCredentials
    {
        internal abstract bool Matches(XElement account);
    }

    public sealed class WebCredentials : ExchangeCredentials
    {
        private readonly string username;
        private readonly string password;

        public WebCredentials(string username, string password)
        {
            this.username = username;
            this.password = password;
        }

        internal override bool Matches(XElement account)
        {
            return string.Equals((string)account.Attribute("user"), username, StringComparison.OrdinalIgnoreCase) && (string)account.Attribute("password") == password;
        }
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        private readonly string token;

        public OAuthCredentials(string token)
        {
            this.token = token;
        }

        internal override bool Matches(XElement account)
        {
            return !string.IsNullOrEmpty(token) && (string)account.Attribute("token") == token;
        }
    }

    public sealed class ImpersonatedUserId
    {
        /// <summary>
        /// This stub drops idType, unlike the EWS class, which keeps it in its IdType property.
        /// </summary>
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(string message) : base(message) { }
    }

    public class ServiceResponse
    {
        internal ServiceResponse(ServiceResult result)
        {
            Result = result;
        }

        public ServiceResult Result { get; }
    }

    public sealed class ServiceResponseCollection<TResponse> : List<TResponse> where TResponse : ServiceResponse
    {
    }
}
