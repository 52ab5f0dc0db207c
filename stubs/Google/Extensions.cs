// Stand-in for the Google Data API .NET client's gd: extension elements (Google.GData.Extensions), written for
// this project: the parts of a contact entry the Google contact provider reads and writes. Each is kept in the
// account file as one element whose attributes are its properties (see GDataStore.cs).
using System;

namespace Google.GData.Extensions
{
    public class Name
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string FullName { get; set; }
        public string NamePrefix { get; set; }
        public string NameSuffix { get; set; }
    }

    public class PhoneNumber
    {
        public string Rel { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class EMail
    {
        public string Address { get; set; }
        public string Rel { get; set; }
        public string Label { get; set; }
    }

    public class IMAddress
    {
        public string Address { get; set; }
        public string Protocol { get; set; }
        public string Rel { get; set; }
    }

    public class StructuredPostalAddress
    {
        public string FormattedAddress { get; set; }
        public string Rel { get; set; }
        public string Label { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
        public string City { get; set; }
        public string Street { get; set; }
        public string Pobox { get; set; }
        public string Postcode { get; set; }
        public string Neighborhood { get; set; }
    }

    public class Organization
    {
        public string Name { get; set; }
        public string Department { get; set; }
        public string Title { get; set; }
        public string Location { get; set; }
        public string Rel { get; set; }
    }

    public class When
    {
        public DateTime StartTime { get; set; }
        public bool AllDay { get; set; }
    }
}
