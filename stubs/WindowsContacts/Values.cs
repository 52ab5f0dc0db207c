// Stand-in for Windows Contacts (Microsoft.Communications.Contacts), written for this project:
// the value types of a contact's collections and their builders. A value is a copy of its node's text
// leaves; a leaf missing on an existing node reads as "", every leaf of a missing node (default(T)) as null.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Communications.Contacts
{
    internal static class Leaves
    {
        public static string Get(Dictionary<string, string> leaves, string name)
        {
            string value;
            return leaves == null ? null : leaves.TryGetValue(name, out value) ? value : "";
        }
    }

    public struct Name
    {
        internal Dictionary<string, string> _leaves;

        internal Name(Dictionary<string, string> leaves)
        {
            _leaves = leaves;
        }

        public string GivenName { get { return Leaves.Get(_leaves, "GivenName"); } }
        public string FamilyName { get { return Leaves.Get(_leaves, "FamilyName"); } }
        public string MiddleName { get { return Leaves.Get(_leaves, "MiddleName"); } }
        public string PersonalTitle { get { return Leaves.Get(_leaves, "Title"); } }
        public string Nickname { get { return Leaves.Get(_leaves, "NickName"); } }

        /// <summary>The formatted name, else the name parts.</summary>
        public override string ToString()
        {
            string formatted = Leaves.Get(_leaves, "FormattedName");
            return !string.IsNullOrEmpty(formatted) ? formatted
                : string.Join(" ", new[] { GivenName, MiddleName, FamilyName }).Replace("  ", " ").Trim();
        }
    }

    public class NameBuilder
    {
        internal readonly Dictionary<string, string> _leaves = new Dictionary<string, string>();

        public string GivenName { set { _leaves["GivenName"] = value; } }
        public string FamilyName { set { _leaves["FamilyName"] = value; } }
        public string FormattedName { set { _leaves["FormattedName"] = value; } }
        public string PersonalTitle { set { _leaves["Title"] = value; } }
        public string MiddleName { set { _leaves["MiddleName"] = value; } }
        public string Nickname { set { _leaves["NickName"] = value; } }
        public string Suffix { set { _leaves["Suffix"] = value; } }

        public static implicit operator Name(NameBuilder builder)
        {
            return new Name(new Dictionary<string, string>(builder._leaves));
        }
    }

    public struct Position
    {
        internal Dictionary<string, string> _leaves;

        internal Position(Dictionary<string, string> leaves)
        {
            _leaves = leaves;
        }

        public string Company { get { return Leaves.Get(_leaves, "Company"); } }
        public string Department { get { return Leaves.Get(_leaves, "Department"); } }
        public string JobTitle { get { return Leaves.Get(_leaves, "JobTitle"); } }
    }

    public class PositionBuilder
    {
        internal readonly Dictionary<string, string> _leaves = new Dictionary<string, string>();

        public string Company { set { _leaves["Company"] = value; } }
        public string Department { set { _leaves["Department"] = value; } }
        public string JobTitle { set { _leaves["JobTitle"] = value; } }

        public static implicit operator Position(PositionBuilder builder)
        {
            return new Position(new Dictionary<string, string>(builder._leaves));
        }
    }

    public struct PhoneNumber
    {
        internal Dictionary<string, string> _leaves;

        internal PhoneNumber(Dictionary<string, string> leaves)
        {
            _leaves = leaves;
        }

        public string Number { get { return Leaves.Get(_leaves, "Number"); } }
        public string Alternate { get { return Leaves.Get(_leaves, "Alternate"); } }
    }

    public class PhoneNumberBuilder
    {
        internal readonly Dictionary<string, string> _leaves = new Dictionary<string, string>();

        public string Number { set { _leaves["Number"] = value; } }
        public string Alternate { set { _leaves["Alternate"] = value; } }

        public static implicit operator PhoneNumber(PhoneNumberBuilder builder)
        {
            return new PhoneNumber(new Dictionary<string, string>(builder._leaves));
        }
    }

    public struct EmailAddress
    {
        internal Dictionary<string, string> _leaves;

        internal EmailAddress(Dictionary<string, string> leaves)
        {
            _leaves = leaves;
        }

        public string Address { get { return Leaves.Get(_leaves, "Address"); } }

        public static implicit operator EmailAddress(string address)
        {
            return new EmailAddress(new Dictionary<string, string> { { "Address", address } });
        }
    }

    public class EmailAddressBuilder
    {
        internal readonly Dictionary<string, string> _leaves = new Dictionary<string, string>();

        public string Address { set { _leaves["Address"] = value; } }
    }

    public struct PhysicalAddress
    {
        internal Dictionary<string, string> _leaves;

        internal PhysicalAddress(Dictionary<string, string> leaves)
        {
            _leaves = leaves;
        }

        public string Street { get { return Leaves.Get(_leaves, "Street"); } }
        public string City { get { return Leaves.Get(_leaves, "Locality"); } }
        public string State { get { return Leaves.Get(_leaves, "Region"); } }
        public string ZipCode { get { return Leaves.Get(_leaves, "PostalCode"); } }
        public string Country { get { return Leaves.Get(_leaves, "Country"); } }
        public string POBox { get { return Leaves.Get(_leaves, "POBox"); } }

        /// <summary>Equal when every part is equal.</summary>
        public static bool operator ==(PhysicalAddress a, PhysicalAddress b)
        {
            return a.Street == b.Street && a.City == b.City && a.State == b.State && a.ZipCode == b.ZipCode
                && a.Country == b.Country && a.POBox == b.POBox;
        }

        public static bool operator !=(PhysicalAddress a, PhysicalAddress b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is PhysicalAddress && this == (PhysicalAddress)obj;
        }

        public override int GetHashCode()
        {
            return (Street + "|" + City + "|" + ZipCode).GetHashCode();
        }
    }

    public class PhysicalAddressBuilder
    {
        internal readonly Dictionary<string, string> _leaves = new Dictionary<string, string>();

        public string Street { get { return Leaves.Get(_leaves, "Street"); } set { _leaves["Street"] = value; } }
        public string City { set { _leaves["Locality"] = value; } }
        public string State { set { _leaves["Region"] = value; } }
        public string ZipCode { set { _leaves["PostalCode"] = value; } }
        public string Country { set { _leaves["Country"] = value; } }
        public string POBox { set { _leaves["POBox"] = value; } }

        public static implicit operator PhysicalAddress(PhysicalAddressBuilder builder)
        {
            return new PhysicalAddress(new Dictionary<string, string>(builder._leaves));
        }
    }

    /// <summary>
    /// A picture of the contact: a link (Url) or the picture itself (Value, with its MIME type).
    /// </summary>
    public struct Photo
    {
        private readonly byte[] _value;

        internal Photo(ContactNode node)
        {
            Uri url;
            Url = Uri.TryCreate(node.Get("Url"), UriKind.Absolute, out url) ? url : null;
            _value = node.Binaries.ContainsKey("Value") ? node.Binaries["Value"].Key : null;
            ValueType = node.Binaries.ContainsKey("Value") ? node.Binaries["Value"].Value : "";
        }

        public Uri Url { get; private set; }
        public string ValueType { get; private set; }

        /// <summary>A new stream over the picture, at its start; null when there is none.</summary>
        public Stream Value
        {
            get { return _value == null ? null : new MemoryStream(_value); }
        }
    }

    /// <summary>
    /// A contact's data breaks the schema.
    /// </summary>
    public class SchemaException : Exception
    {
    }
}
