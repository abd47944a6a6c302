using System;

namespace WelteNia
{
    /// <summary>Marks a type with where its source code can be read.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    internal sealed class SourceNoticeAttribute : Attribute
    {
        public SourceNoticeAttribute(string notice = null) { Notice = notice; }
        public string Notice { get; }
    }
}
