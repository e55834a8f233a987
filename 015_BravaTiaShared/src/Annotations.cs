using System;

namespace BravaTia
{
    /// <summary>JetBrains-style nullability hints used on parameters and results of 015 and 037.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute { }
}
