/*
 * Builds a language picker from an embedded XAML view, with separate combo boxes for text and
 * voice language. Refresh fills each box from LanguageSelection options, keeping those installed
 * or offered in the LanguageDownloads catalog. It preselects the saved or current choice. Changing
 * either box or clicking the button runs Apply, which validates and saves both codes and then
 * raises Saved. The refreshing flag stops the rebinding inside Refresh from triggering saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace Cylerio {
    public sealed class LanguageSelector {
        public readonly FrameworkElement View;
        /// <summary>
        /// True only while Refresh rebinds the boxes; the SelectionChanged handlers check it to
        /// skip Apply.
        /// </summary>
        private bool refreshing;
        private readonly string root;
        /// <summary>
        /// These look up named elements on every access; the cast throws if the XAML lacks the name
        /// or uses another control type.
        /// </summary>
        public ComboBox TextChoice { get { return (ComboBox)View.FindName("SelectedText"); } }
        public ComboBox VoiceChoice { get { return (ComboBox)View.FindName("SelectedVoice"); } }
        public Button ApplyButton { get { return (Button)View.FindName("ApplySelection"); } }
        public TextBlock Feedback { get { return (TextBlock)View.FindName("SelectionFeedback"); } }
        public event Action Saved;
        public static void Theme(Window window) {
            using (var input = typeof(LanguageSelector).Assembly.GetManifestResourceStream("Cylerio.LanguageTheme.xaml")) window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(input));
        }

        /// <summary>
        /// Refresh runs before the SelectionChanged handlers are attached, so the first population
        /// cannot save anything.
        /// </summary>
        public LanguageSelector(string client, bool hub) {
            root = client;
            using (Stream stream = typeof(LanguageSelector).Assembly.GetManifestResourceStream("Cylerio.LanguageSelector.xaml")) View = (FrameworkElement)XamlReader.Load(stream);
            ((TextBlock)View.FindName("SelectionHint")).Text = hub ? "可从语言包库安装额外语言。文本与语音可以分别选择。" : "文本与语音可以分别选择，将在下次开始游戏时生效。";
            ApplyButton.Click += delegate { Apply(); };
            Refresh(false);
            TextChoice.SelectionChanged += delegate { if (!refreshing) Apply(); };
            VoiceChoice.SelectionChanged += delegate { if (!refreshing) Apply(); };
        }

        public void SetEnabled(bool enabled) {
            TextChoice.IsEnabled = VoiceChoice.IsEnabled = ApplyButton.IsEnabled = enabled;
        }

        /// <summary>
        /// With preserve set, the codes currently selected win over saved preferences. If
        /// preferences or the catalog fail to load, the error shows in Feedback and an empty
        /// fallback is used, so the lists still fill; a catalog error overwrites a preferences
        /// error.
        /// </summary>
        public void Refresh(bool preserve) {
            string oldText = preserve && TextChoice.SelectedItem != null ? ((LanguageOption)TextChoice.SelectedItem).Code : null;
            string oldVoice = preserve && VoiceChoice.SelectedItem != null ? ((LanguageOption)VoiceChoice.SelectedItem).Code : null;
            Dictionary<string, object> preferences;
            try { preferences = LanguageSelection.Preferences(root); }
            catch (Exception e) { preferences = new Dictionary<string, object>(); Feedback.Text = "已保存的设置需要处理：" + e.Message; }
            List<LanguageDownload> packs;
            try { packs = LanguageDownloads.Catalog(root); }
            catch (Exception e) { packs = new List<LanguageDownload>(); Feedback.Text = "语言包库需要处理：" + e.Message; }
            refreshing = true;
            try {
                foreach (bool voices in new[] { false, true }) {
                    ComboBox choice = voices ? VoiceChoice : TextChoice;
                    string selected = voices ? oldVoice : oldText;
                    if (selected == null) selected = LanguageSelection.Selected(preferences, voices ? "VoiceLanguage" : "TextLanguage");
                    // An option stays listed if installed, or if the catalog has a pack with the
                    // same code and kind "text" or "voice".
                    var items = LanguageSelection.Options(root, voices).Where(x => x.Available || packs.Any(p => p.code == x.Code && p.kind == (voices ? "voice" : "text"))).ToList();
                    choice.ItemsSource = items;
                    // Only installed options can be selected. Otherwise "enu" is used if
                    // installed, else the box is left empty.
                    choice.SelectedItem = items.FirstOrDefault(x => x.Available && x.Code == selected) ?? items.FirstOrDefault(x => x.Code == "enu" && x.Available);
                }
            } finally { refreshing = false; }
        }

        /// <summary>
        /// Errors never propagate; their message goes to Feedback, and Saved fires only after
        /// SaveFields succeeds.
        /// </summary>
        public void Apply() {
            try {
                var text = TextChoice.SelectedItem as LanguageOption;
                var voice = VoiceChoice.SelectedItem as LanguageOption;
                if (text == null || voice == null) throw new InvalidOperationException("请先选择已安装的文本语言和语音语言。");
                LanguageSelection.Validate(root, text.Code, voice.Code, null);
                LanguageSelection.SaveFields(root, new Dictionary<string, object> { { "TextLanguage", text.Code }, { "VoiceLanguage", voice.Code } });
                Feedback.Text = "已保存，将在下次开始游戏时生效。";
                if (Saved != null) Saved();
            }
            catch (Exception e) { Feedback.Text = e.Message; }
        }
    }
}
