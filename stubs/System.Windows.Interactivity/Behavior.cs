// Stand-in for System.Windows.Interactivity (Blend SDK behaviors), which is not available here.
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity;

/// <summary>Attachable behavior: gets <see cref="OnAttached"/> when it joins an element and <see cref="OnDetaching"/> when it leaves.</summary>
public abstract class Behavior : Animatable
{
    private readonly Type _associatedType;

    internal Behavior(Type associatedType) => _associatedType = associatedType;

    protected DependencyObject? AssociatedObject { get; private set; }

    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
        if (AssociatedObject is not null)
            throw new InvalidOperationException("Behavior is already attached to another element.");
        if (!_associatedType.IsInstanceOfType(dependencyObject))
            throw new InvalidOperationException($"{GetType().Name} can only be attached to {_associatedType.Name}.");

        AssociatedObject = dependencyObject;
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObject is null) return;
        OnDetaching();
        AssociatedObject = null;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
}

/// <summary>Behavior bound to elements of type <typeparamref name="T"/>.</summary>
public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected Behavior() : base(typeof(T))
    {
    }

    protected new T AssociatedObject => (T)base.AssociatedObject!;
}
