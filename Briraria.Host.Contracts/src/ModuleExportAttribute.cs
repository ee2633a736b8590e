using System;

namespace Briraria.Host.Contracts
{
    /// <summary>
    /// Marks the class a compiled module exports, under the given id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleExportAttribute(string id) : Attribute
    {
        /// <summary>
        /// Only one per class, since AllowMultiple keeps its default of false.
        /// </summary>
        public string Id { get; } = id;
    }
}
