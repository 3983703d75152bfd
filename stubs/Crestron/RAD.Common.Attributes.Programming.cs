// Stand-in for the attributes that mark a driver's programmable operations and events and describe their
// parameters (Crestron.RAD.Common.Attributes.Programming). The processor's programming tools read them.
using System;

namespace Crestron.RAD.Common.Attributes.Programming
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ProgrammableOperationAttribute : Attribute
    {
        public ProgrammableOperationAttribute(string label) { Label = label; }

        public string Label { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class ProgrammableEventAttribute : Attribute
    {
        public ProgrammableEventAttribute(string label) { Label = label; }

        public string Label { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class DisplayAttribute : Attribute
    {
        public DisplayAttribute(string label) { Label = label; }

        public string Label { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class DefaultAttribute : Attribute
    {
        public DefaultAttribute(object value) { Value = value; }

        public object Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class MinAttribute : Attribute
    {
        public MinAttribute(int value) { Value = value; }

        public int Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class MaxAttribute : Attribute
    {
        public MaxAttribute(int value) { Value = value; }

        public int Value { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class AvailableValuesAttribute : Attribute
    {
        public AvailableValuesAttribute(params string[] values) { Values = values; }

        public string[] Values { get; private set; }
    }
}
