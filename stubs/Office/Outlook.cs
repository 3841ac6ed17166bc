// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): only the members
// that Talveno calls, as plain classes that hold what a caller or the stand-in host sets.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        public Recipients Recipients { get; set; } = new Recipients();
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
        public string Address { get; set; }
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
