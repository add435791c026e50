/*
 * Declares marker attributes for annotating code. Most carry no data. A few store a constructor
 * argument in a property with a private setter, and PublicAPIAttribute accepts a comment string
 * without keeping it.
 */
using System;

namespace JetBrains.Annotations
{
  /// <summary>
  /// Only one instance is allowed per constructor or method, and it is inherited by derived
  /// members.
  /// </summary>
  [AttributeUsage(
    AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
      /// <summary>
      /// Keeps the name exactly as given, and no check is made here that it matches a real
      /// parameter.
      /// </summary>
      public StringFormatMethodAttribute(string formatParameterName)
      {
        FormatParameterName = formatParameterName;
      }

      [UsedImplicitly]
      public string FormatParameterName { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
  public sealed class RazorSectionAttribute : Attribute
  {
  }

    [AttributeUsage(
    AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute
  {
  }

  // For ASP.MVC only
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute
  {
  }

  // ASP.MVC attribute. Allows disabling inspections for MVC views within a class or a method.
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcTemplateAttribute : Attribute
  {
  }

  // Base of the view attributes below, so it stays unsealed.
  [AttributeUsage(AttributeTargets.Parameter)]
  public class PathReferenceAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute
  {
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute
  {
  }

    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class PureAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  public sealed class InvokerParameterNameAttribute : Attribute
  {
  }

  /// <summary>
  /// This attribute applies BaseTypeRequired(typeof(Attribute)) to itself, and AllowMultiple lets a
  /// class carry several instances, each naming one base type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true), BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    public Type[] BaseTypes { get; private set; }

    public BaseTypeRequiredAttribute(Type baseType)
    {
      // Wraps the single argument in a one-element array, so BaseTypes always has length 1.
      BaseTypes = new[] { baseType };
    }
  }

  [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }
    
    [UsedImplicitly]
    public bool Required { get; private set; }

    /// <summary>
    /// Two instances are equal when the other object is a LocalizationRequiredAttribute with the
    /// same Required value, and null or any other type gives false.
    /// </summary>
    public override bool Equals(object obj)
    {
      var attribute = obj as LocalizationRequiredAttribute;
      return attribute != null && attribute.Required == Required;
    }

    /// <summary>
    /// Hashing is left to the Attribute base class, while Equals above compares only Required.
    /// </summary>
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }

  [MeansImplicitUse]
  public sealed class PublicAPIAttribute : Attribute
  {
    public PublicAPIAttribute()
    {
    }

    /// <summary>
    /// The comment argument is neither stored nor used, so both constructors produce instances that
    /// hold no data.
    /// </summary>
    public PublicAPIAttribute(string comment)
    {
    }
  }
}
