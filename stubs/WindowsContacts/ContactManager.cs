// Stand-in for Windows Contacts (Microsoft.Communications.Contacts), written for this project.
namespace Microsoft.Communications.Contacts
{
    /// <summary>
    /// The user's Windows Contacts store.
    /// </summary>
    public class ContactManager
    {
    }
}
