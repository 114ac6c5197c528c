using System;
using Autodesk.Revit.DB;
using ParameterExchange.Core;

namespace ParameterExchange.UI
{
    /// <summary>One category in the exchange window's list.</summary>
    public sealed class CategoryItem : ViewModelBase
    {
        private bool _isSelected;

        public long Id { get; set; }
        public string Name { get; set; }
        public int ElementCount { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (Set(ref _isSelected, value)) SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler SelectionChanged;
    }

    /// <summary>One parameter in the exchange window's list, with the labels it shows.</summary>
    public sealed class ParameterItem : ViewModelBase
    {
        private bool _isSelected;

        public ParameterDescriptor Descriptor { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (Set(ref _isSelected, value)) SelectionChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler SelectionChanged;

        public string KeyText => Descriptor.Key.Serialize();
        public string Name => Descriptor.Name;
        public bool IsReadOnly => Descriptor.IsReadOnly;
        public string ScopeLabel => Descriptor.Scope == ParameterScope.Type ? Strings.ScopeType : Strings.ScopeInstance;
        public string AccessLabel => Descriptor.IsReadOnly ? Strings.ReadOnlyLabel : Strings.WritableLabel;

        public string StorageLabel
        {
            get
            {
                if (Descriptor.IsYesNo) return Strings.StorageYesNo;
                switch (Descriptor.Storage)
                {
                    case StorageType.Double: return Strings.StorageNumber;
                    case StorageType.Integer: return Strings.StorageInteger;
                    case StorageType.String: return Strings.StorageText;
                    case StorageType.ElementId: return Strings.StorageReference;
                    default: return Strings.StorageUnknown;
                }
            }
        }
    }
}
