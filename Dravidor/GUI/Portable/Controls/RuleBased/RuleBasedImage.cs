/*
 * Shows an image and tooltip taken from the presentation rule that matches Value. It uses explicit
 * Rules when set, otherwise the host's icon rules once the control has found its host on becoming
 * visible. Each re-match refreshes the source, tooltip, optional collapsing and animation timer,
 * and raises ActiveMappingChanged. Animated rules cycle through their images on a timer that
 * exists only while the control is visible. EnumRuleCollection matches rules by comparing Value's
 * string form with each rule's Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    /// <summary>
    /// Image which automatically selects image and hint based on the object located at its `Value` property.
    /// </summary>
    [ContentProperty("Rules")]
    public class RuleBasedImage : Image
    {
        public static readonly TypedProperty<IRuleLookup> RulesProperty = DependencyPropertyFactory<IRuleLookup>.RegisterFrameworkProperty<RuleBasedImage>("Rules", null, PropertyOptions.None);
        bool _CollapseWhenEmpty;

        static RuleBasedImage()
        {
            // Makes the default size 16 by 16 for this type.
            WidthProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
        }

        /// <summary>
        /// Explicit rule collection which is used instead of implicit `RuleContainer` mechanism.
        /// Unless required, the ContentProperty mechanism should be used instead.
        /// </summary>
        public IRuleLookup Rules { get { return RulesProperty.GetValue(this); } set { RulesProperty.SetValue(this, value); } }

        /// <summary>
        /// Controls whether this control should be collapsed if no rule is matching the Value.
        /// </summary>
        public bool CollapseWhenEmpty { get { return _CollapseWhenEmpty; } set { _CollapseWhenEmpty = value; UpdateSource(); } }

        /// <summary>
        /// The value for which the image should be displayed
        /// </summary>
        public object Value { get { return ValueProperty.GetValue(this); } set { ValueProperty.SetValue(this, value); } }

        public static readonly TypedProperty<object> ValueProperty = DependencyPropertyFactory<object>.RegisterFrameworkProperty<RuleBasedImage>("Value", null, PropertyOptions.None);

        IRuleLookup _ImplicitRules;
        Type _ImplicitRuleKey;
        bool _IsActuallyVisible;
        PresentationRule _ActiveMapping;

        /// <summary>
        /// Uses explicit rules first, otherwise the host's Icons; with neither, or with a null
        /// value, no rule is matched. The implicit set is fetched again only when the value's type
        /// differs from the last one. Resetting the frame to -1 on a rule change makes the next
        /// UpdateSource start at frame 0.
        /// </summary>
        void UpdateActiveMapping(object value)
        {
            var oldMapping = _ActiveMapping;
            var rules = _ExplicitRules;
            if (rules == null && _Service != null && value != null)
            {
                var newKey = value.GetType();
                if (_ImplicitRuleKey == newKey)
                    rules = _ImplicitRules;
                else
                {
                    rules = _ImplicitRules = _Service.Icons;
                    _ImplicitRuleKey = newKey;
                }
            }

            _ActiveMapping = rules?.LookupRule(value);
            if (oldMapping != _ActiveMapping)
                _AnimationFrame = -1;
            UpdateSource();
            UpdateTimer();
            // Raised on every call, even when the matched rule stayed the same.
            ActiveMappingChanged?.Invoke(this, new ActiveMappingChangedEventArgs(_ActiveMapping));
        }

        public event EventHandler<ActiveMappingChangedEventArgs> ActiveMappingChanged;

        /// <summary>
        /// Each call with an animated rule advances one frame, so it also serves as the timer tick;
        /// calls from elsewhere, such as setting CollapseWhenEmpty, advance a frame too.
        /// </summary>
        void UpdateSource()
        {
            var anim = _ActiveMapping?.Animation;
            if (anim != null && !anim.Images.IsNullOrEmpty())
            {
                // Wraps after the last image: with 3 images the frames run 0, 1, 2, 0.
                if (++_AnimationFrame >= anim.Images.Count)
                    _AnimationFrame = 0;
                Source = anim.Images[_AnimationFrame];
            }
            else
                Source = _ActiveMapping?.Image;
            ToolTip = _ActiveMapping?.Text;
            // Visibility is only changed while CollapseWhenEmpty is on; turning it off later
            // leaves the current Visibility in place.
            if (CollapseWhenEmpty)
                Visibility = (Source != null) ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (ValueProperty.IsProperty(e.Property))
                UpdateActiveMapping(e.NewValue);
            if (IsVisibleProperty == e.Property)
                OnVisibilityChanged();
            if (RulesProperty.IsProperty(e.Property))
            {
                // The field is set before re-matching so that UpdateActiveMapping sees the new
                // rules.
                _ExplicitRules = e.NewValue as IRuleLookup;
                UpdateActiveMapping(Value);
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// The host is looked up lazily, only while there are no explicit rules and no host yet,
        /// and Value is re-matched because implicit rules could not be used before. A null result
        /// is retried on the next visibility change.
        /// </summary>
        void OnVisibilityChanged()
        {
            _IsActuallyVisible = IsVisible;
            if (_ExplicitRules == null && _Service == null)
            {
                _Service = AppHost.FromElement(this, false);
                UpdateActiveMapping(Value);
            }
            UpdateTimer();
        }

        AppHost _Service;
        void UpdateTimer()
        {
            // Any existing timer is stopped and dropped first, so at most one timer ticks.
            if (_Timer != null)
            {
                _Timer.IsEnabled = false;
                _Timer = null;
            }

            if (_IsActuallyVisible)
            {
                // A new timer with a period argument of 200 is started only for a visible control
                // whose rule has an animation.
                if (_ActiveMapping?.Animation != null)
                    _Timer = new DispatcherTimerAdapter(200, UpdateTimer_Tick, true, null, null);
            }
        }

        DispatcherTimer _Timer;
        int _AnimationFrame;
        IRuleLookup _ExplicitRules;

        void UpdateTimer_Tick(object sender, EventArgs e)
        {
            UpdateSource();
        }
    }

    /// <summary>
    /// Value is the string key that rules are matched on, Text becomes the tooltip, and an
    /// Animation with images takes precedence over Image.
    /// </summary>
    public class PresentationRule
    {
        public string Value { get; set; }
        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public int ForcedImageSize { get; set; }
        public AnimatedImageCollection Animation { get; set; }

        public override string ToString() { return "Image=" + Image; }
    }

    public class EnumRuleCollection : List<PresentationRule>, IRuleLookup
    {
        public Type EnumType { get; set; }

        public PresentationRule LookupRule(object value)
        {
            // A null value matches a rule whose Value is null or empty, since both sides fall back
            // to an empty string; the first match in list order wins, and null is returned if none
            // matches.
            string key = value?.ToString() ?? "";
            return this.FirstOrDefault(glyph => (glyph.Value ?? "") == key);
        }
    }

    public class AnimatedImageCollection
    {
        public int Interval { get; set; }
        public List<ImageSource> Images { get; set; } = new List<ImageSource>();
    }
}

/// <summary>
/// Carries the newly matched rule, which is null when nothing matched.
/// </summary>
public class ActiveMappingChangedEventArgs : EventArgs
{
    public readonly Dravidor.GUI.Portable.Controls.RuleBased.PresentationRule Rule;

    public ActiveMappingChangedEventArgs(Dravidor.GUI.Portable.Controls.RuleBased.PresentationRule mapping)
    {
        Rule = mapping;
    }
}
