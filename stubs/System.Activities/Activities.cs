// Stand-in for the workflow runtime (System.Activities, Windows Workflow Foundation), which is
// .NET Framework only and served by no registry: the types the module's activities use, and a
// small invoker (WorkflowInvoker) that prepares an activity tree and runs it, as the host's
// workflow runtime would.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    /// <summary>
    /// A property an activity hands to its descendants through NativeActivityContext.Properties.
    /// </summary>
    public interface IExecutionProperty
    {
        void SetupWorkflowThread();
        void CleanupWorkflowThread();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class OverloadGroupAttribute : Attribute
    {
        public OverloadGroupAttribute(string groupName)
        {
            GroupName = groupName;
        }

        public string GroupName { get; private set; }
    }

    /// <summary>
    /// Thrown by the invoker when the tree has validation errors; the message lists them.
    /// </summary>
    public class InvalidWorkflowException : Exception
    {
        public InvalidWorkflowException(string message) : base(message) { }
    }

    public abstract class Activity
    {
        /// <summary>The activity this one is a child of; set when the tree is prepared.</summary>
        internal Activity Parent { get; set; }

        internal List<Activity> Children { get; } = new List<Activity>();
        internal List<Variable> DeclaredVariables { get; } = new List<Variable>();

        internal abstract void InternalCacheMetadata(NativeActivityMetadata metadata);
        internal abstract void InternalExecute(NativeActivityContext context);
    }

    public abstract class NativeActivity : Activity
    {
        /// <summary>
        /// Gives every argument property left null an empty argument, so Get returns the default.
        /// </summary>
        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(Argument).IsAssignableFrom(property.PropertyType) && property.CanWrite
                    && property.GetIndexParameters().Length == 0 && property.GetValue(this) == null)
                {
                    property.SetValue(this, Activator.CreateInstance(property.PropertyType));
                }
            }
        }

        protected abstract void Execute(NativeActivityContext context);

        internal override void InternalCacheMetadata(NativeActivityMetadata metadata)
        {
            CacheMetadata(metadata);
        }

        internal override void InternalExecute(NativeActivityContext context)
        {
            Execute(context);
        }
    }

    public abstract class NativeActivity<TResult> : NativeActivity
    {
        public OutArgument<TResult> Result { get; set; }
    }

    /// <summary>
    /// What an activity declares while the tree is prepared.
    /// </summary>
    public sealed class NativeActivityMetadata
    {
        readonly Activity _activity;
        readonly List<string> _errors;

        internal NativeActivityMetadata(Activity activity, List<string> errors)
        {
            _activity = activity;
            _errors = errors;
        }

        public void SetChildrenCollection(Collection<Activity> children)
        {
            _activity.Children.Clear();
            _activity.Children.AddRange(children);
        }

        public void SetVariablesCollection(Collection<Variable> variables)
        {
            _activity.DeclaredVariables.AddRange(variables);
        }

        public void AddImplementationVariable(Variable variable)
        {
            _activity.DeclaredVariables.Add(variable);
        }

        public void AddValidationError(string message)
        {
            _errors.Add(message);
        }
    }

    /// <summary>
    /// One run of an activity: its variables, arguments and properties.
    /// </summary>
    public sealed class ActivityInstance
    {
        internal ActivityInstance(Activity activity, ActivityInstance parent, Queue<Action> work)
        {
            Activity = activity;
            Parent = parent;
            Work = work;
        }

        public Activity Activity { get; private set; }

        internal ActivityInstance Parent { get; private set; }
        internal Queue<Action> Work { get; private set; }
        internal Dictionary<Variable, object> Variables { get; } = new Dictionary<Variable, object>();
        internal Dictionary<Argument, object> Arguments { get; } = new Dictionary<Argument, object>();
        internal Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        internal int PendingChildren { get; set; }
        internal bool Executed { get; set; }
        internal Action Completed { get; set; }
        internal FaultCallback Faulted { get; set; }

        /// <summary>Completes once Execute returned and every scheduled child completed.</summary>
        internal void TryComplete()
        {
            if (Executed && PendingChildren == 0 && Completed != null)
            {
                Action completed = Completed;
                Completed = null;
                completed();
            }
        }

        internal void Run()
        {
            try
            {
                Activity.InternalExecute(new NativeActivityContext(this));
            }
            catch (Exception exception)
            {
                // the fault reaches the fault callback of each enclosing activity, then the caller
                for (ActivityInstance instance = this; instance.Parent != null; instance = instance.Parent)
                    instance.Faulted?.Invoke(new NativeActivityFaultContext(instance.Parent), exception, this);
                throw;
            }
            Executed = true;
            TryComplete();
        }

        /// <summary>The running instance, this or an ancestor, whose activity declares the variable.</summary>
        internal ActivityInstance Owner(Variable variable)
        {
            for (ActivityInstance instance = this; instance != null; instance = instance.Parent)
            {
                if (instance.Activity.DeclaredVariables.Contains(variable))
                    return instance;
            }
            throw new InvalidOperationException("The variable " + variable.Name + " is not visible here.");
        }
    }

    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

    public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);

    public class ActivityContext
    {
        internal ActivityContext(ActivityInstance instance)
        {
            Instance = instance;
        }

        internal ActivityInstance Instance { get; private set; }
    }

    public class NativeActivityContext : ActivityContext
    {
        internal NativeActivityContext(ActivityInstance instance) : base(instance)
        {
            Properties = new ExecutionProperties(instance);
        }

        public ExecutionProperties Properties { get; private set; }

        /// <summary>
        /// The child runs to completion after the current work returns; then the callback runs in
        /// this activity's context.
        /// </summary>
        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted, FaultCallback onFaulted = null)
        {
            ActivityInstance parent = Instance;
            var child = new ActivityInstance(activity, parent, parent.Work) { Faulted = onFaulted };
            parent.PendingChildren++;
            child.Completed = () =>
            {
                onCompleted?.Invoke(new NativeActivityContext(parent), child);
                parent.PendingChildren--;
                parent.TryComplete();
            };
            parent.Work.Enqueue(child.Run);
            return child;
        }
    }

    /// <summary>The context a fault callback runs in; the fault goes on to the caller.</summary>
    public sealed class NativeActivityFaultContext : NativeActivityContext
    {
        internal NativeActivityFaultContext(ActivityInstance instance) : base(instance) { }
    }

    /// <summary>
    /// Properties by name; one an activity adds is found by the activity and its descendants.
    /// </summary>
    public sealed class ExecutionProperties
    {
        readonly ActivityInstance _instance;

        internal ExecutionProperties(ActivityInstance instance)
        {
            _instance = instance;
        }

        public void Add(string name, object property)
        {
            _instance.Properties.Add(name, property);
        }

        public object Find(string name)
        {
            for (ActivityInstance instance = _instance; instance != null; instance = instance.Parent)
            {
                if (instance.Properties.TryGetValue(name, out object property))
                    return property;
            }
            return null;
        }
    }

    public abstract class Variable
    {
        public string Name { get; set; }
    }

    /// <summary>A value that lives in each running instance of the activity that declares it.</summary>
    public sealed class Variable<T> : Variable
    {
        public T Default { get; set; }

        public T Get(ActivityContext context)
        {
            ActivityInstance owner = context.Instance.Owner(this);
            return owner.Variables.TryGetValue(this, out object value) ? (T)value : Default;
        }

        public void Set(ActivityContext context, T value)
        {
            context.Instance.Owner(this).Variables[this] = value;
        }
    }

    public abstract class Argument
    {
        internal bool TryGetValue(ActivityContext context, out object value)
        {
            return context.Instance.Arguments.TryGetValue(this, out value);
        }

        internal void SetValue(ActivityContext context, object value)
        {
            context.Instance.Arguments[this] = value;
        }
    }

    /// <summary>An input: a constant, or a function of the context.</summary>
    public sealed class InArgument<T> : Argument
    {
        readonly Func<ActivityContext, T> _expression;

        public InArgument() { }

        public InArgument(T constant)
        {
            _expression = context => constant;
        }

        public InArgument(Func<ActivityContext, T> expression)
        {
            _expression = expression;
        }

        public static implicit operator InArgument<T>(T constant)
        {
            return new InArgument<T>(constant);
        }

        public T Get(ActivityContext context)
        {
            if (TryGetValue(context, out object value))
                return (T)value;
            return _expression != null ? _expression(context) : default(T);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return TryGetValue(context, out object value) ? (T)value : default(T);
        }

        public void Set(ActivityContext context, T value)
        {
            SetValue(context, value);
        }
    }

    /// <summary>An input and output, alone or bound to a variable of an enclosing activity.</summary>
    public sealed class InOutArgument<T> : Argument
    {
        readonly Variable<T> _variable;

        public InOutArgument() { }

        public InOutArgument(Variable<T> variable)
        {
            _variable = variable;
        }

        public T Get(ActivityContext context)
        {
            if (TryGetValue(context, out object value))
                return (T)value;
            return _variable != null ? _variable.Get(context) : default(T);
        }

        public void Set(ActivityContext context, T value)
        {
            SetValue(context, value);
            _variable?.Set(context, value);
        }
    }

    /// <summary>
    /// Runs an activity tree to its end on the calling thread, as the host's workflow runtime
    /// would: the tree is prepared top-down (each child gets its Parent, then its CacheMetadata
    /// runs), validation errors stop the run, and an exception an activity throws ends it and
    /// reaches the caller.
    /// </summary>
    public static class WorkflowInvoker
    {
        /// <summary>
        /// The inputs are given to the root's arguments by name; the root's output arguments come
        /// back by name.
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs = null)
        {
            var errors = new List<string>();
            Prepare(workflow, null, errors);
            if (errors.Count > 0)
                throw new InvalidWorkflowException(string.Join(Environment.NewLine, errors));

            var work = new Queue<Action>();
            var root = new ActivityInstance(workflow, null, work);
            var context = new ActivityContext(root);
            var arguments = workflow.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType))
                .ToDictionary(p => p.Name, p => (Argument)p.GetValue(workflow));
            foreach (var input in inputs ?? new Dictionary<string, object>())
            {
                if (!arguments.TryGetValue(input.Key, out Argument argument) || argument.GetType().GetGenericTypeDefinition() == typeof(OutArgument<>))
                    throw new ArgumentException("The workflow has no input argument " + input.Key);
                argument.SetValue(context, input.Value);
            }

            root.Completed = () => { };
            work.Enqueue(root.Run);
            while (work.Count > 0)
                work.Dequeue()();

            var outputs = new Dictionary<string, object>();
            foreach (var argument in arguments.Where(a => a.Value.GetType().GetGenericTypeDefinition() != typeof(InArgument<>)))
            {
                outputs[argument.Key] = argument.Value.GetType().GetMethod("Get").Invoke(argument.Value, new object[] { context });
            }
            return outputs;
        }

        static void Prepare(Activity activity, Activity parent, List<string> errors)
        {
            activity.Parent = parent;
            activity.Children.Clear();
            activity.DeclaredVariables.Clear();
            activity.InternalCacheMetadata(new NativeActivityMetadata(activity, errors));
            foreach (Activity child in activity.Children)
                Prepare(child, activity, errors);
        }
    }
}
