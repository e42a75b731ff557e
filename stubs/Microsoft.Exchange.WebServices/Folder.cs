// Stand-in for the EWS Managed API: the folder, item and id classes that RemoveDuplicate uses,
// read from the local mailbox store of ExchangeService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder
    {
        private readonly Dictionary<int, object> extendedProperties = new Dictionary<int, object>();

        internal Folder(XElement folder, string sAddress, PropertySet propertySet)
        {
            Id = new FolderId(sAddress + ExchangeService.Path(folder));
            DisplayName = (string)folder.Attribute("name");
            FolderClass = (string)folder.Attribute("class");
            ChildFolderCount = folder.Elements("folder").Count();
            foreach (ExtendedPropertyDefinition definition in (propertySet ?? new PropertySet()).OfType<ExtendedPropertyDefinition>())
            {
                extendedProperties[definition.Tag.Value] = ExchangeService.Value(folder, definition);
            }
        }

        public FolderId Id { get; }
        public string DisplayName { get; }
        public string FolderClass { get; }
        public int ChildFolderCount { get; }

        public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet)
        {
            return service.BindFolder(id, propertySet);
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return service.BindFolder(name);
        }

        /// <summary>
        /// Gives an extended property that the bind or the view asked for and the folder has.
        /// </summary>
        public bool TryGetProperty(PropertyDefinitionBase propertyDefinition, out object value)
        {
            value = null;
            ExtendedPropertyDefinition extended = propertyDefinition as ExtendedPropertyDefinition;
            return extended != null && extendedProperties.TryGetValue(extended.Tag.Value, out value) && value != null;
        }
    }

    public class Item
    {
        internal Item(XElement item)
        {
            Id = new ItemId((string)item.Attribute("id"));
            ItemClass = (string)item.Attribute("class");
            Subject = (string)item.Attribute("subject");
            // In this stub, a missing sent or received time gives DateTime.MinValue and a missing
            // size gives 0. EWS instead throws ServiceObjectPropertyException when code reads a
            // requested property that the server did not return.
            DateTimeSent = (DateTime?)item.Attribute("sent") ?? DateTime.MinValue;
            DateTimeReceived = (DateTime?)item.Attribute("received") ?? DateTime.MinValue;
            Size = (int?)item.Attribute("size") ?? 0;
        }

        public ItemId Id { get; }
        public string ItemClass { get; }
        public string Subject { get; }
        public DateTime DateTimeSent { get; }
        public DateTime DateTimeReceived { get; }
        public int Size { get; }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage(XElement item) : base(item)
        {
            Sender = new EmailAddress { Address = (string)item.Attribute("sender") };
        }

        public EmailAddress Sender { get; }
    }

    public class EmailAddress
    {
        public string Address { get; set; }
    }

    public class Mailbox
    {
        public string Address { get; set; }

        public static implicit operator Mailbox(string smtpAddress)
        {
            return new Mailbox { Address = smtpAddress };
        }
    }

    public abstract class ServiceId
    {
        protected ServiceId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override bool Equals(object obj)
        {
            return obj is ServiceId other && other.GetType() == GetType() && other.UniqueId == UniqueId;
        }

        public override int GetHashCode()
        {
            return UniqueId.GetHashCode();
        }
    }

    public sealed class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : base(uniqueId) { }
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId) { }
    }
}
