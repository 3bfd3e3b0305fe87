/*
 * Contract for types that expose an object to lock on.
 */
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace Helpers
{
    public interface ISyncRoot
    {
        object SyncRoot { get; }

    }
}
