using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>Whether a parameter sits on the element itself or on its type.</summary>
    public enum ParameterScope
    {
        Instance,
        Type,
    }

    /// <summary>
    /// Identifies one parameter column: a built-in parameter, else a shared parameter's Guid, else
    /// the parameter's name, together with its scope. The serialized form is the workbook's hidden
    /// key row, so it stays the same from run to run.
    /// </summary>
    public sealed class ParameterKey
    {
        private const string BuiltInKind = "BIP";
        private const string SharedKind = "GUID";
        private const string NameKind = "NAME";

        public BuiltInParameter BuiltIn { get; private set; } = BuiltInParameter.INVALID;
        public Guid SharedGuid { get; private set; }
        /// <summary>Set only for a parameter that is neither built-in nor shared.</summary>
        public string Name { get; private set; }
        public ParameterScope Scope { get; private set; }

        public static ParameterKey FromParameter(Autodesk.Revit.DB.Parameter p, ParameterScope scope)
        {
            var key = new ParameterKey { Scope = scope };
            if (p.Definition is InternalDefinition definition && definition.BuiltInParameter != BuiltInParameter.INVALID)
                key.BuiltIn = definition.BuiltInParameter;
            else if (p.IsShared)
                key.SharedGuid = p.GUID;
            else
                key.Name = p.Definition.Name;
            return key;
        }

        /// <summary>"Instance|BIP|-1010106", "Type|GUID|…" or "Instance|NAME|Fire rating".</summary>
        public string Serialize()
        {
            if (BuiltIn != BuiltInParameter.INVALID)
                return Scope + "|" + BuiltInKind + "|" + ((long)BuiltIn).ToString(CultureInfo.InvariantCulture);
            if (SharedGuid != Guid.Empty)
                return Scope + "|" + SharedKind + "|" + SharedGuid.ToString("D");
            return Scope + "|" + NameKind + "|" + Name;
        }

        /// <summary>The key a serialized text stands for, or null for text it does not recognise.</summary>
        public static ParameterKey Deserialize(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { '|' }, 3);
            if (parts.Length != 3) return null;

            var key = new ParameterKey();
            if (parts[0] == nameof(ParameterScope.Instance)) key.Scope = ParameterScope.Instance;
            else if (parts[0] == nameof(ParameterScope.Type)) key.Scope = ParameterScope.Type;
            else return null;

            switch (parts[1])
            {
                case BuiltInKind:
                    if (!long.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long id)
                        || id >= 0 || (BuiltInParameter)id == BuiltInParameter.INVALID) return null;
                    key.BuiltIn = (BuiltInParameter)id;
                    return key;
                case SharedKind:
                    if (!Guid.TryParse(parts[2], out Guid guid) || guid == Guid.Empty) return null;
                    key.SharedGuid = guid;
                    return key;
                case NameKind:
                    if (string.IsNullOrEmpty(parts[2])) return null;
                    key.Name = parts[2];
                    return key;
                default:
                    return null;
            }
        }

        public override bool Equals(object obj) => obj is ParameterKey other && other.Serialize() == Serialize();
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Serialize());
        public override string ToString() => Serialize();
    }
}
