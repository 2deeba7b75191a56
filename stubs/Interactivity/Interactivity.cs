// Stand-in for the XAML behaviours package (Microsoft.Xaml.Behaviors.WinUI.Managed), which no registry here serves:
// only what ShellPage.xaml uses — Interaction.Behaviors, EventTriggerBehavior and InvokeCommandAction.
using System.Reflection;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace Microsoft.Xaml.Interactivity
{
    /// <summary>
    /// A minimal behaviours set: the Behaviors attached property creates a BehaviorCollection on
    /// first read, and whenever that collection changes it attaches each IBehavior to its owner.
    /// EventTriggerBehavior hooks the named public event by reflection and runs its actions.
    /// InvokeCommandAction runs a command.
    /// </summary>
    public interface IBehavior
    {
        void Attach(DependencyObject associatedObject);
    }

    public interface IAction
    {
        object Execute(object sender, object parameter);
    }

    /// <summary>The behaviours of one element; each is attached as it is added.</summary>
    public sealed class BehaviorCollection : DependencyObjectCollection
    {
        private DependencyObject _owner;

        public BehaviorCollection()
        {
            VectorChanged += (_, _) => AttachAll();
        }

        internal void SetOwner(DependencyObject owner)
        {
            _owner = owner;
            AttachAll();
        }

        /// <summary>
        /// Removed behaviours are never detached in this stub, and IBehavior here has no Detach; in
        /// the library, the collection detaches a behaviour when it is removed.
        /// </summary>
        private void AttachAll()
        {
            if (_owner == null) return;
            foreach (var item in this)
                if (item is IBehavior behavior) behavior.Attach(_owner);
        }
    }

    public static class Interaction
    {
        public static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "Behaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                behaviors.SetOwner(obj);
            }
            return behaviors;
        }

        public static void SetBehaviors(DependencyObject obj, BehaviorCollection value)
        {
            obj.SetValue(BehaviorsProperty, value);
            value?.SetOwner(obj);
        }
    }

    public sealed class ActionCollection : DependencyObjectCollection
    {
    }
}

namespace Microsoft.Xaml.Interactions.Core
{
    using Microsoft.Xaml.Interactivity;

    /// <summary>Runs its actions when the element raises the event named <see cref="EventName"/>.</summary>
    [ContentProperty(Name = nameof(Actions))]
    public sealed class EventTriggerBehavior : DependencyObject, IBehavior
    {
        private DependencyObject _attachedTo;

        public string EventName { get; set; }

        public ActionCollection Actions { get; } = new();

        public void Attach(DependencyObject associatedObject)
        {
            if (_attachedTo != null || string.IsNullOrEmpty(EventName)) return;
            var eventInfo = associatedObject.GetType().GetEvent(EventName, BindingFlags.Public | BindingFlags.Instance);
            if (eventInfo == null) return;
            _attachedTo = associatedObject;
            var handler = System.Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                typeof(EventTriggerBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance));
            eventInfo.AddEventHandler(associatedObject, handler);
        }

        private void OnEvent(object sender, object args)
        {
            foreach (var action in Actions)
                (action as IAction)?.Execute(sender, args);
        }
    }

    /// <summary>Runs <see cref="Command"/> with <see cref="CommandParameter"/>, or with the event's arguments when none is set.</summary>
    public sealed class InvokeCommandAction : DependencyObject, IAction
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            nameof(Command), typeof(ICommand), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public object Execute(object sender, object parameter)
        {
            var argument = CommandParameter ?? parameter;
            if (Command?.CanExecute(argument) != true) return false;
            Command.Execute(argument);
            return true;
        }
    }
}
