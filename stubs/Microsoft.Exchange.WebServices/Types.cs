// Stand-in for the EWS Managed API: the property, view, filter and result types, and the
// enumerations, that RemoveDuplicate uses.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class PropertyDefinitionBase
    {
    }

    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition() { }
    }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Tag = tag;
            MapiType = mapiType;
        }

        public int? Tag { get; }
        public MapiPropertyType MapiType { get; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition();
    }

    public sealed class PropertySet : List<PropertyDefinitionBase>
    {
        /// <summary>
        /// This stub drops the base property set argument, while the EWS PropertySet keeps it and
        /// loads those properties besides the additional ones.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) : base(additionalProperties) { }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : base(additionalProperties) { }
    }

    public sealed class FolderView
    {
        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
        public PropertySet PropertySet { get; set; }
        public FolderTraversal Traversal { get; set; }
    }

    public sealed class ItemView
    {
        public ItemView(int pageSize, int offset)
        {
            PageSize = pageSize;
            Offset = offset;
        }

        public int PageSize { get; }
        public int Offset { get; set; }
    }

    public abstract class SearchFilter
    {
        public sealed class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                PropertyDefinition = propertyDefinition;
                Value = value;
            }

            public PropertyDefinitionBase PropertyDefinition { get; }
            public object Value { get; }
        }
    }

    public sealed class FindFoldersResults
    {
        /// <summary>
        /// Unlike the EWS class, these results carry no TotalCount, MoreAvailable or
        /// NextPageOffset.
        /// </summary>
        internal FindFoldersResults(List<Folder> folders)
        {
            Folders = new Collection<Folder>(folders);
        }

        public Collection<Folder> Folders { get; }

        public IEnumerator<Folder> GetEnumerator()
        {
            return Folders.GetEnumerator();
        }
    }

    public sealed class FindItemsResults<TItem> where TItem : Item
    {
        internal FindItemsResults(List<TItem> items, bool moreAvailable, int? nextPageOffset)
        {
            Items = new Collection<TItem>(items);
            MoreAvailable = moreAvailable;
            NextPageOffset = nextPageOffset;
        }

        public Collection<TItem> Items { get; }
        public bool MoreAvailable { get; }
        public int? NextPageOffset { get; }
    }

    public enum MapiPropertyType { Boolean, String }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum FolderTraversal { Shallow, Deep }

    public enum WellKnownFolderName { MsgFolderRoot, DeletedItems, PublicFoldersRoot, ArchiveMsgFolderRoot, ArchiveDeletedItems, ArchiveRecoverableItemsRoot }

    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }

    public enum SendCancellationsMode { SendToNone }

    public enum AffectedTaskOccurrence { AllOccurrences }

    public enum ConnectingIdType { SmtpAddress }

    public enum ServiceResult { Success, Error }
}
