/*
 * Wraps WPF dependency properties in typed holders and registers them, turning portable
 * PropertyOptions flags into WPF metadata options.
 */
using System.Windows;
using System.Windows.Data;

public class DependencyPropertyHolder
{
    protected readonly DependencyProperty dependencyProperty;
    public DependencyPropertyHolder(DependencyProperty prop)
    {
        dependencyProperty = prop;
    }
    /// <summary>
    /// Compares by reference, which identifies a registered dependency property.
    /// </summary>
    public bool IsProperty(DependencyProperty p) => dependencyProperty == p;

    /// <summary>
    /// Lets the portable property-change tests take a plain WPF property as well as a typed one.
    /// </summary>
    public static implicit operator DependencyPropertyHolder(DependencyProperty prop) => new DependencyPropertyHolder(prop);
}

/// <summary>
/// T2 is the property's value type, and the T1 on each method is the owner type registered with
/// WPF.
/// </summary>
public static class DependencyPropertyFactory<T2>
{
    public static TypedProperty<T2> RegisterFrameworkProperty<T1>(
        string name, T2 defaultValue = default,
        PropertyOptions flags = PropertyOptions.None)
    {
        // With no flags, plain PropertyMetadata is used. Otherwise each flag adds one framework
        // option: Required gives BindsTwoWayByDefault, Persistent gives AffectsMeasure, Cached
        // gives AffectsRender and Observable gives AffectsArrange. For example, Required with
        // Cached gives BindsTwoWayByDefault with AffectsRender.
        if(flags != PropertyOptions.None)
        {
            var options = FrameworkPropertyMetadataOptions.None;
            if((flags & PropertyOptions.Required) != 0)
                options |= FrameworkPropertyMetadataOptions.BindsTwoWayByDefault;
            if((flags & PropertyOptions.Persistent) != 0)
                options |= FrameworkPropertyMetadataOptions.AffectsMeasure;
            if((flags & PropertyOptions.Cached) != 0)
                options |= FrameworkPropertyMetadataOptions.AffectsRender;
            if((flags & PropertyOptions.Observable) != 0)
                options |= FrameworkPropertyMetadataOptions.AffectsArrange;
            // WPF throws if the same name is already registered for T1, so each property must be
            // registered once, typically in a static field.
            return new TypedProperty<T2>(DependencyProperty.Register(name, typeof(T2), typeof(T1), new FrameworkPropertyMetadata(defaultValue, options)));
        }
        return new TypedProperty<T2>(DependencyProperty.Register(name, typeof(T2), typeof(T1), new PropertyMetadata(defaultValue)));
    }

    /// <summary>
    /// Does the same as RegisterFrameworkProperty.
    /// </summary>
    public static TypedProperty<T2> Register<T1>(
        string name, T2 defaultValue = default,
        PropertyOptions flags = PropertyOptions.None)
    {
        return RegisterFrameworkProperty<T1>(name, defaultValue, flags);
    }
}

public class TypedProperty<T2> : DependencyPropertyHolder
{
    public TypedProperty(DependencyProperty prop) : base(prop) { }
    public DependencyProperty Property => dependencyProperty;
    /// <summary>
    /// A plain cast, so the stored value must be a T2.
    /// </summary>
    public T2 GetValue(DependencyObject obj) => (T2)obj.GetValue(dependencyProperty);
    public void SetBinding(FrameworkElement obj, Binding binding) { obj.SetBinding(Property, binding); }
    /// <summary>
    /// The property then follows the resource with that key and updates when the resource changes.
    /// </summary>
    public void SetResourceKey(FrameworkElement obj, string key) { obj.SetResourceReference(Property, key); }
    public void SetValue(DependencyObject obj, T2 value) { obj.SetValue(dependencyProperty, value); }

    /// <summary>
    /// Loaded elements get a direct SetValue. Otherwise the write goes through BindingValueWriter
    /// with the flag that falls back to a plain set.
    /// </summary>
    public void SetValueWhenLoaded(FrameworkElement o, T2 value)
    {
        if(o.IsLoaded)
            o.SetValue(dependencyProperty, value);
        else BindingValueWriter.SetBoundValue(o, Property, value, BindingWriteFlags.FallBackToSetValue);
    }
}
