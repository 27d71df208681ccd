// Stand-in for BepInEx 5's ConfigDescription and acceptable values (BepInEx.Configuration): a setting's help
// text and the range its values are clamped to.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// Takes no tags, unlike BepInEx, whose constructor also accepts params object[] tags after
        /// the acceptable values.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        /// <summary>
        /// Clamp is the only check declared here; BepInEx's AcceptableValueBase also declares an
        /// abstract IsValid(object).
        /// </summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue is smaller than minValue", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
                + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
        }
    }
}
