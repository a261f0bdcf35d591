// Stands in for Windows: the Windows.Foundation types that App uses, and the namespaces that it imports
// but calls nothing in.
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    /// <summary>The string-to-object message that an app service connection carries.</summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel.Core
{
}

namespace Windows.System.Diagnostics
{
}
