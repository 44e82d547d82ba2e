// Stand-in for Sirenix (Odin serializer and inspector): the mod imports these namespaces and uses nothing from them.
using System;

namespace Sirenix.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OdinSerializeAttribute : Attribute { }
}

namespace Sirenix.Serialization.Utilities
{
    public static class FastTypeComparer { }
}

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ShowInInspectorAttribute : Attribute { }
}
