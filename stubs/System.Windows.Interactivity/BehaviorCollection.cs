// Stand-in for System.Windows.Interactivity (Blend SDK behaviors), which is not available here.
using System.Collections.Specialized;

namespace System.Windows.Interactivity;

/// <summary>The behaviors of one element; each added behavior is attached to that element.</summary>
public sealed class BehaviorCollection : FreezableCollection<Behavior>
{
    private readonly List<Behavior> _attached = new();

    public BehaviorCollection() => ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;

    public DependencyObject? AssociatedObject { get; private set; }

    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
        if (AssociatedObject is not null)
            throw new InvalidOperationException("BehaviorCollection is already attached to another element.");

        AssociatedObject = dependencyObject;
        foreach (var behavior in this) AttachBehavior(behavior);
    }

    public void Detach()
    {
        foreach (var behavior in _attached) behavior.Detach();
        _attached.Clear();
        AssociatedObject = null;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (AssociatedObject is null) return;

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            var element = AssociatedObject;
            Detach();
            Attach(element);
            return;
        }

        foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>())
        {
            behavior.Detach();
            _attached.Remove(behavior);
        }

        foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>())
            AttachBehavior(behavior);
    }

    private void AttachBehavior(Behavior behavior)
    {
        behavior.Attach(AssociatedObject!);
        _attached.Add(behavior);
    }

    protected override Freezable CreateInstanceCore() => new BehaviorCollection();
}
