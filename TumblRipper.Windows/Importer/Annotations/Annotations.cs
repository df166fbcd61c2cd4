/*
 * Declares attribute types with no behaviour of their own. They only mark code elements in
 * metadata, and each AttributeUsage limits where the attribute can be placed. Two of them hold one
 * value set in the constructor.
 */
using System;
// ReSharper disable InheritdocConsiderUsage
// ReSharper disable CheckNamespace

#pragma warning disable 1591

namespace TumblRipper.Windows.Importer.Annotations {
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class InvokerParameterNameAttribute : Attribute {
    public InvokerParameterNameAttribute() { }
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class LocalizationRequiredAttribute : Attribute {
    /// <summary>
    /// The parameterless form chains to the bool constructor, so Required defaults to true.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true) { }

    public LocalizationRequiredAttribute(bool required) {
      Required = required;
    }

    public bool Required { get; private set; }
  }


  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
  public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

  /// <summary>
  /// Uses its own type on itself to say that classes it marks must derive from Attribute, and
  /// AllowMultiple lets a class carry it more than once.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  [BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute {
    public BaseTypeRequiredAttribute([NotNull] Type baseType) {
      BaseType = baseType;
    }

    [NotNull]
    public Type BaseType { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class InstantHandleAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class PureAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class SourceTemplateAttribute : Attribute { }

  /// <summary>
  /// Marks an element whose value is never null.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute { }
}
