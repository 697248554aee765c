/*
 * Edits numeric cells of any built-in integral, floating or decimal type through a DoubleEditor,
 * which works on a double whatever the cell type is. Begin picks the target type, sets the decimal
 * places and step, applies integral limits or a fixed list of spin values, and loads the starting
 * text. TryGetValue commits the box and converts the double back to the target type, refusing
 * values that do not fit. FocusEditor then either puts the caret at the end or selects everything,
 * as Begin decided. The factory offers this editor for numeric types only when the cell has no
 * non-empty source list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fast.Grid;
using Fast.Wpf;

namespace Fast.Grid.Editors
{
    public sealed class DoubleCellEditor : ICellEditor
    {
        private readonly DoubleEditor _box = new DoubleEditor { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        /// <summary>
        /// True when the target is Nullable&lt;T&gt;, which lets an emptied box store null instead
        /// of being refused.
        /// </summary>
        private bool _nullable;
        /// <summary>
        /// Set by Begin and read by FocusEditor: the caret goes to the end after typed or empty
        /// text, and an existing value is selected in full.
        /// </summary>
        private bool _caretAtEnd;
        private Type _target = typeof(double);

        public FrameworkElement Element => _box;

        public void Begin(CellEditContext ctx)
        {
            _nullable = ctx.TargetType != null && Nullable.GetUnderlyingType(ctx.TargetType) != null;
            // The target falls back to the value's runtime type and then to double, so a cell with
            // neither a type nor a value is edited as a double.
            _target = TypeUtil.Strip(ctx.TargetType) ?? ctx.Value?.GetType() ?? typeof(double);

            // Integral targets allow no decimals; other targets take the count that
            // DoubleEdit.DecimalPlacesFromFormat returns for the style's format, with 4 passed as
            // its fallback argument.
            int places = IsIntegral(_target) ? 0 : DoubleEdit.DecimalPlacesFromFormat(ctx.Style?.Format, 4);

            _box.AllowUiZoom = false;
            _box.Background = ctx.Background ?? ctx.Palette.Brush("InputBackground");
            _box.Foreground = ctx.Foreground ?? ctx.Palette.Brush("InputForeground");
            _box.ShowBorder = false;
            _box.FontFamily = ctx.Typeface.FontFamily;
            _box.FontSize = ctx.FontSize;
            _box.FontWeight = ctx.Typeface.Weight;
            _box.FontStyle = ctx.Typeface.Style;
            _box.TextAlignment = ctx.HAlign switch
            {
                HAlign.Center => TextAlignment.Center,
                HAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            };
            _box.DecimalPlaces = places;
            // The step is one unit in the last shown place: 2 places give 0.01, and 0 places give
            // 1.
            _box.Increment = Unit(places);
            // Only byte, sbyte, short, ushort, int and uint get limits from this call; long,
            // ulong, nint, nuint and the floating types get none here.
            ApplyIntegralRange(_box, _target);

            // A non-empty spin list replaces stepping and turns both limits off, including any
            // integral range set just above, so this step has to come after ApplyIntegralRange.
            if (ctx.SpinValues is { Count: > 0 })
            {
                _box.AllowedValues = ctx.SpinValues;
                _box.UseMinLimit = false;
                _box.UseMaxLimit = false;
            }
            else
            {
                _box.AllowedValues = null;
            }

            double number = 0;
            // Values that are not numeric, or that are NaN or infinite, count as no value and
            // leave the box's Value unchanged.
            bool hasValue = ctx.Value != null && TryRead(ctx.Value, out number);
            if (hasValue) _box.Value = number;

            // Typed starting text replaces whatever setting Value put into the box.
            if (ctx.InitialText != null)
            {
                _box.Text = ctx.InitialText;
                _caretAtEnd = true;
            }
            else if (!hasValue)
            {
                _box.Text = "";
                _caretAtEnd = true;
            }
            else
            {
                _caretAtEnd = false;
            }
        }

        public bool TryGetValue(out object? value)
        {
            value = null;
            // Blank text means null for a nullable target and a refused value for any other
            // target.
            if (string.IsNullOrWhiteSpace(_box.Text))
            {
                if (_nullable) { value = null; return true; }
                return false;
            }

            // Commit has to succeed before Value is read, so text that does not commit is refused
            // rather than converted.
            if (!_box.Commit())
                return false;

            return TryConvert(_box.Value, _target, out value);
        }

        public bool HandlesKey(Key key) => false;

        public void FocusEditor()
        {
            _box.Focus();
            if (_caretAtEnd) _box.CaretToEnd();
            else _box.SelectAll();
        }

        private static double Unit(int places)
        {
            // Places pass through DoubleEdit.ClampPlaces first. The unit is built in decimal,
            // where dividing by ten is exact, and converted to double once, so 3 places give the
            // double nearest 0.001.
            places = DoubleEdit.ClampPlaces(places);
            if (places == 0) return 1;
            decimal unit = 1m;
            for (int i = 0; i < places; i++) unit /= 10m;
            return (double)unit;
        }

        private static void ApplyIntegralRange(DoubleEditor box, Type type)
        {
            // Each limit pair is the type's own MinValue and MaxValue, so uint's lower limit is 0.
            if (type == typeof(byte)) SetRange(box, byte.MinValue, byte.MaxValue);
            else if (type == typeof(sbyte)) SetRange(box, sbyte.MinValue, sbyte.MaxValue);
            else if (type == typeof(short)) SetRange(box, short.MinValue, short.MaxValue);
            else if (type == typeof(ushort)) SetRange(box, ushort.MinValue, ushort.MaxValue);
            else if (type == typeof(int)) SetRange(box, int.MinValue, int.MaxValue);
            else if (type == typeof(uint)) SetRange(box, uint.MinValue, uint.MaxValue);
        }

        private static void SetRange(DoubleEditor box, double min, double max)
        {
            box.MinLimit = min;
            box.MaxLimit = max;
            box.UseMinLimit = true;
            box.UseMaxLimit = true;
        }

        /// <summary>
        /// Widens any built-in numeric value to a double. NaN or infinite doubles and floats report
        /// false, and values of other types give 0 and false; long and ulong values beyond 2^53 can
        /// lose precision in the conversion.
        /// </summary>
        private static bool TryRead(object value, out double number)
        {
            switch (value)
            {
                case double d: number = d; return double.IsFinite(d);
                case float f: number = f; return float.IsFinite(f);
                case decimal m: number = (double)m; return true;
                case byte b: number = b; return true;
                case sbyte s: number = s; return true;
                case short sh: number = sh; return true;
                case ushort us: number = us; return true;
                case int i: number = i; return true;
                case uint u: number = u; return true;
                case long l: number = l; return true;
                case ulong ul: number = ul; return true;
                case nint ni: number = ni; return true;
                case nuint nu: number = nu; return true;
                default: number = 0; return false;
            }
        }

        /// <summary>
        /// Converts the edited double into the target type and returns false when it does not fit;
        /// any type not handled below also returns false.
        /// </summary>
        private static bool TryConvert(double number, Type target, out object? value)
        {
            value = null;
            if (target == typeof(double)) { value = number; return true; }
            if (target == typeof(float))
            {
                // A double beyond float's range becomes infinity when cast, so that case is
                // refused.
                float result = (float)number;
                if (!float.IsFinite(result)) return false;
                value = result;
                return true;
            }
            if (target == typeof(decimal))
            {
                // Values at or beyond decimal's limits are refused before the cast, and the catch
                // still guards the conversion itself.
                if (number <= (double)decimal.MinValue || number >= (double)decimal.MaxValue) return false;
                try { value = (decimal)number; }
                catch (OverflowException) { return false; }
                return true;
            }
            if (target == typeof(int)) { value = DoubleEdit.ToInt(number); return true; }
            if (target == typeof(long) || target == typeof(nint))
            {
                long l = DoubleEdit.ToInt64(number);
                value = target == typeof(nint) ? (object)(nint)l : l;
                return true;
            }
            // The small integral types go through DoubleEdit.ToInt and are then range-checked, so
            // 40000 for short or 300 for byte is refused.
            if (target == typeof(short))
            {
                int i = DoubleEdit.ToInt(number);
                if (i < short.MinValue || i > short.MaxValue) return false;
                value = (short)i;
                return true;
            }
            if (target == typeof(ushort))
            {
                int i = DoubleEdit.ToInt(number);
                if (i < ushort.MinValue || i > ushort.MaxValue) return false;
                value = (ushort)i;
                return true;
            }
            if (target == typeof(byte))
            {
                int i = DoubleEdit.ToInt(number);
                if (i < byte.MinValue || i > byte.MaxValue) return false;
                value = (byte)i;
                return true;
            }
            if (target == typeof(sbyte))
            {
                int i = DoubleEdit.ToInt(number);
                if (i < sbyte.MinValue || i > sbyte.MaxValue) return false;
                value = (sbyte)i;
                return true;
            }
            if (target == typeof(uint))
            {
                // Negative input is refused up front, and the Int64 result must then lie within 0
                // to 4294967295.
                if (number < 0) return false;
                long i = DoubleEdit.ToInt64(number);
                if (i < uint.MinValue || i > uint.MaxValue) return false;
                value = (uint)i;
                return true;
            }
            if (target == typeof(ulong) || target == typeof(nuint))
            {
                if (number < 0) return false;
                // (double)ulong.MaxValue rounds up to 2^64, so this test refuses 2^64 and
                // everything above it.
                if (number >= ulong.MaxValue) return false;
                ulong u;
                // Doubles at or above 2^63 are whole numbers beyond the long range, so they are cast
                // directly.
                if (number >= (double)long.MaxValue) u = (ulong)number;
                else
                {
                    long i = DoubleEdit.ToInt64(number);
                    if (i < 0) return false;
                    u = (ulong)i;
                }
                value = target == typeof(nuint) ? (object)(nuint)u : u;
                return true;
            }
            return false;
        }

        private static bool IsIntegral(Type type)
            => type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
            || type == typeof(nint) || type == typeof(nuint);
    }

    public sealed class DoubleCellEditorFactory : ICellEditorFactory
    {
        public bool CanEdit(Type valueType, object? value, IReadOnlyList<object>? sourceList)
        {
            // Any non-empty source list makes this factory decline, whatever the type.
            if (sourceList is { Count: > 0 }) return false;
            // Uses the declared type after TypeUtil.Strip, or else the value's runtime type; when
            // there is neither, the answer is false.
            Type? t = TypeUtil.Strip(valueType) ?? value?.GetType();
            return t is not null && IsNumeric(t);
        }

        public ICellEditor Create() => new DoubleCellEditor();

        private static bool IsNumeric(Type type)
            => type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
            || type == typeof(nint) || type == typeof(nuint) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }
}
