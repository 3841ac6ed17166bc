// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): only the members
// that Talveno calls, as plain classes that hold what a caller or the stand-in host sets. Where
// Outlook hands out an object (Inspector.CurrentItem, Explorer.ActiveInlineResponse), this holds
// the mail item itself.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class _Application
    {
        public NameSpace Session { get; set; } = new NameSpace();
        public string Version { get; set; }
        public Explorer Explorer { get; set; } = new Explorer();

        public Explorer ActiveExplorer()
        {
            return Explorer;
        }
    }

    public class Application : _Application
    {
    }

    public class NameSpace
    {
        public Recipient CurrentUser { get; set; }
        public Accounts Accounts { get; set; } = new Accounts();
    }

    public class Accounts : List<Account>
    {
    }

    public class Account
    {
        public string DisplayName { get; set; }
        public string SmtpAddress { get; set; }
        public Recipient CurrentUser { get; set; }
    }

    public class AddressEntry
    {
        public string Type { get; set; }
        public ExchangeUser ExchangeUser { get; set; }

        public ExchangeUser GetExchangeUser()
        {
            return ExchangeUser;
        }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class MailItem
    {
        public Recipients Recipients { get; set; } = new Recipients();
        public string HTMLBody { get; set; }
        public string EntryID { get; set; }
    }

    /// <summary>
    /// A compose window.
    /// </summary>
    public class Inspector
    {
        public MailItem CurrentItem { get; set; }
    }

    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();

    /// <summary>
    /// The main window; the host raises SelectionChange when another item is selected.
    /// </summary>
    public class Explorer
    {
        public MailItem ActiveInlineResponse { get; set; }
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public void OnSelectionChange()
        {
            SelectionChange?.Invoke();
        }
    }

    /// <summary>
    /// Outlook's recipient list is 1-based.
    /// </summary>
    public class Recipients : List<Recipient>
    {
        public new Recipient this[int Index]
        {
            get { return base[Index - 1]; }
        }
    }

    public class Recipient
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public AddressEntry AddressEntry { get; set; }
        public PropertyAccessor PropertyAccessor { get; set; }
    }

    /// <summary>
    /// Holds MAPI properties by their schema name; a missing property throws, as in Outlook.
    /// </summary>
    public class PropertyAccessor
    {
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public object GetProperty(string SchemaName)
        {
            return Properties[SchemaName];
        }
    }
}
