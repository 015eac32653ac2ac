/*
 * Builds one menu control for a setting of type T and keeps it in step with the setting's getter
 * and change callback. The constructor checks that the control kind fits T, and Build creates a
 * Control and registers it with the page session. A checkbox or choice offers each change as it
 * happens. A slider holds its value until it has been still for 0.3 seconds. A text box offers its
 * text when it loses focus or is flushed. A refused value is reverted or outlined, and the session
 * is told through Deny.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MenuLib;
using MenuLib.MonoBehaviors;

namespace ModMenu
{
    /// <summary>
    /// T is only checked when the constructor runs, so a pairing that doesn't fit fails at
    /// construction and not when the control is built.
    /// </summary>
    internal sealed class SettingElement<T> : PageElement
    {
        private readonly string _mod;
        private readonly string _label;
        private readonly SettingType _type;
        private readonly Func<T> _getValue;
        private readonly Func<T, bool> _onChanged;
        private readonly float _min;
        private readonly float _max;
        /// <summary>
        /// Stays empty except for Choice, where it holds the names the slider steps through.
        /// </summary>
        private readonly string[] _options = [];

        internal SettingElement(string mod, string label, SettingType type, Func<T> getValue,
                                Func<T, bool> onChanged, float? min, float? max, string[]? options)
        {
            _mod = mod;
            _label = label;
            _type = type;
            _getValue = getValue;
            _onChanged = onChanged;

            var raw = typeof(T);
            var number = raw == typeof(int) || raw == typeof(float);
            switch (type)
            {
                case SettingType.Checkbox when raw != typeof(bool):
                    throw new ArgumentException($"{label}: a Checkbox needs a bool setting, not {raw.Name}.");
                case SettingType.Slider when !number:
                    throw new ArgumentException($"{label}: a Slider needs an int or float setting, not {raw.Name}.");
                // The cases are tried in order, so this range check only runs for an int or float.
                // Equal bounds such as 5 and 5 are refused too.
                case SettingType.Slider when min == null || max == null || min >= max:
                    throw new ArgumentException($"{label}: a Slider needs a min below its max (an AcceptableValueRange for config entries).");
                case SettingType.Textbox when !number && raw != typeof(string):
                    throw new ArgumentException($"{label}: a Textbox needs a string, int or float setting, not {raw.Name}.");
                // An enum always takes its own names as options, in declaration order, and any
                // options passed in are ignored.
                case SettingType.Choice when raw.IsEnum:
                    _options = Enum.GetNames(raw);
                    break;
                case SettingType.Choice when raw != typeof(string):
                    throw new ArgumentException($"{label}: a Choice needs a string or enum setting, not {raw.Name}.");
                case SettingType.Choice when options == null || options.Length == 0:
                    throw new ArgumentException($"{label}: a string Choice needs options (an AcceptableValueList for config entries).");
                case SettingType.Choice:
                    // The spread copies the array, so later changes to the caller's array don't
                    // reach the control.
                    _options = [.. options!];
                    break;
            }
            // 0 and 1 stand in where no range was given; a Slider always has one.
            _min = min ?? 0f;
            _max = max ?? 1f;
        }

        internal override RectTransform Build(Transform parent, PageSession session)
        {
            // A new Control is made on every Build and added to the session before its widgets
            // exist.
            var control = new Control(this, session);
            session.Add(control);
            return control.Build(parent);
        }

        private sealed class Control : ISettingControl
        {
            private readonly SettingElement<T> _def;
            private readonly PageSession _session;
            private REPOToggle? _toggle;
            private REPOSlider? _slider;
            private REPOInputField? _input;
            private RedOutline? _outline;
            private bool _hasPending;
            private float _due;
            /// <summary>
            /// Only sliders use this; a text box keeps its pending value in _text instead.
            /// </summary>
            private T _pendingValue = default!;
            /// <summary>
            /// The last text that failed to parse or was refused, or null once a value has been
            /// taken.
            /// </summary>
            private string? _rejectedText;
            private bool _wasFocused;
            private string _text = string.Empty;   // the box, until it commits or is thrown away

            internal Control(SettingElement<T> def, PageSession session)
            {
                _def = def;
                _session = session;
            }

            internal RectTransform Build(Transform parent)
            {
                // The value is read once to set up the widget. If the getter throws, the default
                // of T is shown instead.
                T value = Current();
                RectTransform attach;   // parents the outline
                RectTransform rect;     // the whole control, label and value: what the page lays out
                switch (_def._type)
                {
                    case SettingType.Checkbox:
                        // The double cast through object is sound because the constructor already
                        // proved that T is bool.
                        _toggle = MenuAPI.CreateREPOToggle(_def._label, on => ChangedNow((T)(object)on),
                            parent, default, "ON", "OFF", (bool)(object)value!);
                        rect = attach = _toggle.rectTransform;
                        break;
                    case SettingType.Slider:
                        // An int slider rounds its bounds, so a range of 0.4 to 9.6 becomes 0 to
                        // 10.
                        if (typeof(T) == typeof(int))
                            _slider = MenuAPI.CreateREPOSlider(_def._label, string.Empty, v => Pend((T)(object)v),
                                parent, default, Mathf.RoundToInt(_def._min), Mathf.RoundToInt(_def._max),
                                (int)(object)value!);
                        else
                            _slider = MenuAPI.CreateREPOSlider(_def._label, string.Empty, v => Pend((T)(object)v),
                                parent, default, _def._min, _def._max, 2, (float)(object)value!);
                        rect = attach = _slider.rectTransform;
                        break;
                    case SettingType.Choice:
                        // A choice is a slider over the option strings, and each step is offered
                        // at once as the value at that index.
                        _slider = MenuAPI.CreateREPOSlider(_def._label, string.Empty, i => ChangedNow(FromOption(i)),
                            parent, _def._options, OptionOf(value!));
                        rect = attach = _slider.rectTransform;
                        break;
                    // Only Textbox reaches this point, since the constructor limits the types to
                    // four.
                    default:
                        _text = Format(value);
                        _input = MenuAPI.CreateREPOInputField(_def._label, Typed, parent, default, false, "", _text);
                        rect = _input.rectTransform;
                        // The outline goes behind the box itself where there is one.
                        attach = _input.transform.Find("Input Area") as RectTransform ?? rect;
                        break;
                }
                // Every control gets an outline, which is what lets the later uses of _outline
                // skip the null check.
                _outline = RedOutline.Create(attach);
                return rect;
            }

            public void Tick()
            {
                // This uses Unity's object truth test, which is false for a null or destroyed
                // field.
                if (_input)
                {
                    // A box commits once it loses focus.
                    var focused = _input!.inputStringSystem.isFocused;
                    // The box commits only on the step where it goes from focused to unfocused.
                    if (_wasFocused && !focused) CommitText();
                    _wasFocused = focused;
                    // A box returns here, so its use of _hasPending never sets off the slider
                    // path.
                    return;
                }
                // Each Pend pushes _due forward. Moves at 1.0s and 1.2s give a due time of 1.5s,
                // so a single offer is made after the drag ends.
                if (_hasPending && Time.unscaledTime >= _due) CommitSlider();
            }

            public bool Flush()
            {
                if (_input)
                {
                    // Clearing _wasFocused stops the next Tick from seeing a lost focus and
                    // committing a second time.
                    _input!.inputStringSystem.isFocused = false;
                    _wasFocused = false;
                    return CommitText();
                }
                // With nothing pending, the control counts as settled.
                return !_hasPending || CommitSlider();
            }

            private void ChangedNow(T value)
            {
                _session.Changed();
                // When the value is refused, the widget snaps back to what the getter now returns
                // and the outline flashes.
                if (Offer(value)) _outline!.Hide();
                else { Revert(); _outline!.Flash(); _session.Deny(); }
            }

            private void Pend(T value)
            {
                _session.Changed();
                _pendingValue = value;
                _hasPending = true;
                _due = Time.unscaledTime + 0.3f;
            }

            private bool CommitSlider()
            {
                // The pending flag is cleared before offering, so a refused value isn't offered
                // again on the next Tick.
                _hasPending = false;
                if (Offer(_pendingValue)) { _outline!.Hide(); return true; }
                Revert(); _outline!.Flash(); _session.Deny();
                return false;
            }

            private void Typed(string text)
            {
                // Only a real change marks the box as pending. The commit then waits for focus
                // loss or Flush.
                if (text == _text) return;   // TMP re-sends the text when the box is opened
                _session.Changed();
                _text = text;
                _hasPending = true;
            }

            /// <summary>Parses what's in the box and offers it, when the box loses focus or the
            /// page is flushed. If it can't be parsed or is refused, the outline stays shown until
            /// a value is taken.</summary>
            private bool CommitText()
            {
                // With no new typing, the answer is whether the last attempt was taken.
                if (!_hasPending) return _rejectedText == null;   // settled one way or the other
                _hasPending = false;
                // Re-offering the same refused text would only log and deny again.
                if (_text == _rejectedText) return false;   // nothing changed since it was turned down
                // A parse failure and a refusal are handled the same way. The text stays in the
                // box with the outline shown, and it isn't reverted.
                if (TryParse(_text, out T value) && Offer(value)) { _rejectedText = null; _outline!.Hide(); return true; }
                _rejectedText = _text;
                _outline!.Show();
                _session.Deny();
                return false;
            }

            /// <summary>Unchanged counts as taken.</summary>
            private bool Offer(T value)
            {
                // A value equal to the current one skips the callback. If the getter throws, the
                // comparison is made against the default of T.
                if (EqualityComparer<T>.Default.Equals(value, Current())) return true;
                try { return _def._onChanged(value); }
                catch (Exception ex)
                {
                    // A throwing callback counts as a refusal, so the control reverts or stays
                    // outlined.
                    ModMenu.Logger.LogError($"{_def._mod}: setting \"{_def._label}\" failed: {ex}");
                    return false;
                }
            }

            private void Revert()
            {
                var value = Current();
                // A text box has no branch here; refused text is left in place for the user to
                // correct.
                if (_toggle) _toggle!.SetState((bool)(object)value!, false);
                else if (_slider && _def._type == SettingType.Choice)
                    _slider!.SetValue(Array.IndexOf(_def._options, OptionOf(value!)), false);
                else if (_slider) _slider!.SetValue(Convert.ToSingle(value, CultureInfo.InvariantCulture), false);
            }

            private T Current()
            {
                try { return _def._getValue(); }
                catch (Exception ex)
                {
                    ModMenu.Logger.LogError($"{_def._mod}: reading setting \"{_def._label}\" failed: {ex}");
                    return default!;
                }
            }

            private T FromOption(int index)
            {
                // An out-of-range index is clamped, so 7 with three options picks the last option.
                // Enum values are parsed back from their names.
                var option = _def._options[Mathf.Clamp(index, 0, _def._options.Length - 1)];
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), option) : (T)(object)option;
            }

            private string OptionOf(T value)
            {
                var text = value?.ToString() ?? string.Empty;
                // An unknown or null value falls back to the first option, which the constructor
                // guarantees exists.
                return _def._options.Contains(text) ? text : _def._options[0];
            }

            private static string Format(T value) =>
                Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

            /// <summary>The box's string as a setting value: a string as it's written, an int as a
            /// whole number, a float with the invariant culture. No clamp; what doesn't parse is
            /// refused.</summary>
            private static bool TryParse(string text, out T value)
            {
                value = default!;
                if (typeof(T) == typeof(string)) { value = (T)(object)text; return true; }
                // Numbers are trimmed of spaces but strings are kept exactly as typed. An int box
                // refuses "1.5".
                if (typeof(T) == typeof(int) && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) { value = (T)(object)i; return true; }
                if (typeof(T) == typeof(float) && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) { value = (T)(object)f; return true; }
                return false;
            }
        }
    }

    /// <summary>One control on a page.</summary>
    internal interface ISettingControl
    {
        /// <summary>Commits a slider once it has settled, and a box once it loses focus.</summary>
        void Tick();

        /// <summary>Commits what's pending - a box even if you walk out of it without pressing anything - and reports whether it all stuck.</summary>
        bool Flush();
    }
}
