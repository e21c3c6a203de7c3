using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseUpdater.Tests
{
    /// <summary>Reaches the private controls of a form and acts on a modal dialog once it shows.</summary>
    static class FormDriver
    {
        public static T Get<T>(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)field.GetValue(owner);
        }

        public static void Set(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            MethodInfo method = owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return method.Invoke(owner, args);
        }

        /// <summary>Runs show (a modal ShowDialog) and, once the form is shown, act on it.</summary>
        public static DialogResult WhenShown(Form form, Action act, Func<DialogResult> show)
        {
            form.Shown += delegate { form.BeginInvoke(act); };
            return show();
        }
    }
}
