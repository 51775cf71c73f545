// Stand-in for System.Windows.Interactivity (Blend SDK behaviors), which is not available here.
namespace System.Windows.Interactivity;

/// <summary>Holds the <c>Interaction.Behaviors</c> attached collection.</summary>
public static class Interaction
{
    // Registered under another name so XAML always goes through GetBehaviors, which creates the collection.
    private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
        "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new FrameworkPropertyMetadata(OnBehaviorsChanged));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
        {
            behaviors = new BehaviorCollection();
            obj.SetValue(BehaviorsProperty, behaviors);
        }

        return behaviors;
    }

    private static void OnBehaviorsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as BehaviorCollection)?.Detach();
        (e.NewValue as BehaviorCollection)?.Attach(obj);
    }
}
