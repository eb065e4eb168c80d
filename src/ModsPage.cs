/*
 * Builds and runs a mod-management overlay inside a WPF window by looking up named XAML elements
 * and filling them from ModCatalog under the root folder. Refresh reads the catalog, and Render
 * rebuilds every row whenever the search text, the show-hidden box or the catalog changes. Each
 * row's control writes the chosen state or theme straight back through ModCatalog, so changes are
 * saved at once but applied only at the next launch. The busy and running callbacks are polled
 * when rows are built and when controls are clicked; busy locks editing, and running changes only
 * the note wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Cylerio {
// 模组页面：选项立即保存，下次点击「开始游戏」时才由启动器应用。
public sealed class ModsPage {
  // 完整 HUD 配色主题：值是各主题预览点的颜色。
  private static readonly Dictionary<string, string> ThemeSwatches = new Dictionary<string, string> {
    {"aether", "#5fb4d0"}, {"ember", "#c8784a"}, {"gold", "#c9a464"}, {"ice", "#c4d2dc"}, {"jade", "#6cc08a"}
  };
  // 界面模组的三个状态，独立于完整 HUD 主题选择。
  private static readonly string[] InterfaceStates = { "off", "on", "layout" };
  /// <summary>
  /// InterfaceNames and InterfaceHints are indexed directly with the state string, so every entry
  /// of InterfaceStates and any Desired value an Interface mod can hold must be a key in both, or
  /// the lookup throws KeyNotFoundException.
  /// </summary>
  private static readonly Dictionary<string, string> InterfaceNames = new Dictionary<string, string> {
    {"off", "关闭"}, {"on", "皮肤"}, {"layout", "完整 HUD"}
  };
  private static readonly Dictionary<string, string> InterfaceHints = new Dictionary<string, string> {
    {"off", "原版永恒之塔界面。"},
    {"on", "在原版窗口上套用 Cylerio 配色。"},
    {"layout", "皮肤 + Cylerio HUD：单位框、技能栏、方形小地图与配色主题。"}
  };
  private readonly Window window;
  private readonly string root;
  private readonly Func<bool> busy;
  private readonly Func<bool> running;
  /// <summary>
  /// Refresh replaces this list as a whole; error keeps the last read failure so that the default
  /// footer note can keep showing it until the next successful read.
  /// </summary>
  private List<ModEntry> mods = new List<ModEntry>();
  private string error;

  public ModsPage(Window window, string root, Func<bool> busy, Func<bool> running) {
    this.window = window;
    this.root = root;
    this.busy = busy;
    this.running = running;
    // Handlers are attached once, here; if a named element is missing from the window's XAML, Find
    // returns null and these lines throw NullReferenceException.
    Find<Button>("ModsClose").Click += delegate { Close(); };
    Find<Button>("ModsDone").Click += delegate { Close(); };
    Find<Button>("ModsFolder").Click += delegate { Launcher.Open(Path.Combine(root, "Mods")); };
    var search = Find<TextBox>("ModsSearch");
    // The placeholder hint shows only while the box is empty, and each keystroke rebuilds the
    // whole list.
    search.TextChanged += delegate {
      Find<TextBlock>("ModsSearchHint").Visibility =
        search.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
      Render();
    };
    var showHidden = Find<CheckBox>("ModsShowHidden");
    showHidden.Checked += delegate { Render(); };
    showHidden.Unchecked += delegate { Render(); };
    // Marking clicks inside the dialog border as handled stops them bubbling up to ModsOverlay,
    // whose handler below would otherwise close the page on any click inside it.
    Find<Border>("ModsWindow").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
      e.Handled = true;
    };
    Find<FrameworkElement>("ModsOverlay").MouseLeftButtonDown += delegate { Close(); };
    // PreviewKeyDown on the window sees Escape before the focused control, such as the search box,
    // does; it is consumed only while the overlay is open.
    window.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
      if (IsOpen && e.Key == Key.Escape) {
        Close();
        e.Handled = true;
      }
    };
  }

  private T Find<T>(string name) where T : class {
    return window.FindName(name) as T;
  }

  /// <summary>
  /// A new brush is built on every call; a malformed colour string makes the converter throw.
  /// </summary>
  private static SolidColorBrush Brush(string color) {
    return (SolidColorBrush)new BrushConverter().ConvertFromString(color);
  }

  public bool IsOpen {
    get { return Find<FrameworkElement>("ModsOverlay").Visibility == Visibility.Visible; }
  }

  public void Open() {
    // The catalog is reread on each opening so the rows reflect files changed since the last time.
    Refresh();
    Find<FrameworkElement>("ModsOverlay").Visibility = Visibility.Visible;
    Find<ScrollViewer>("ModsScroll").ScrollToTop();
  }

  public void Close() {
    Find<FrameworkElement>("ModsOverlay").Visibility = Visibility.Collapsed;
  }

  public void Refresh() {
    // Clearing error first lets a successful read remove an old failure message; only the four
    // exception types below become an in-page message with an empty list, and any other exception
    // propagates.
    error = null;
    try {
      mods = ModCatalog.Read(root);
    } catch (Exception ex) {
      if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException ||
          ex is ArgumentException) {
        mods = new List<ModEntry>();
        error = "无法读取模组文件夹： " + ex.Message;
      } else {
        throw;
      }
    }
    Render();
  }

  /// <summary>
  /// Interface and Switchable mods are the ones a user can change; every other kind goes into the
  /// always-enabled section with a read-only badge.
  /// </summary>
  private static bool Toggles(ModEntry mod) {
    return mod.Kind == ModKind.Interface || mod.Kind == ModKind.Switchable;
  }

  /// <summary>
  /// Old rows and their handlers are discarded and rebuilt from mods. Unlisted mods pass only when
  /// show-hidden is checked, and the trimmed query is a case-insensitive substring match on title,
  /// folder name or description, with a null description treated as empty; for example the query
  /// "hud" matches a title "Cylerio HUD".
  /// </summary>
  private void Render() {
    var list = Find<StackPanel>("ModRows");
    list.Children.Clear();
    var query = (Find<TextBox>("ModsSearch").Text ?? "").Trim();
    var hidden = Find<CheckBox>("ModsShowHidden").IsChecked == true;
    var visible = mods.Where(delegate(ModEntry x) {
      return (hidden || x.Info.Listed) && (query.Length == 0 ||
        x.Info.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
        x.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
        (x.Info.Description ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }).ToList();
    Section(list, "可开关", visible.Where(Toggles).ToList());
    Section(list, "始终启用", visible.Where(delegate(ModEntry x) { return !Toggles(x); }).ToList());
    // The empty message tells an empty catalog apart from a search that filtered every mod out.
    if (visible.Count == 0) {
      list.Children.Add(new TextBlock {
        Text = mods.Count == 0 ? "未找到带 mod.json 的模组。" : "没有符合搜索条件的模组。",
        Foreground = Brush("#6f889a"), FontSize = 12,
        Margin = new Thickness(2, 18, 0, 0)
      });
    }
    // Both counts use the whole catalog's listed mods and ignore the search and show-hidden
    // filters, so the header stays the same while filtering.
    var listedCount = mods.Count(delegate(ModEntry x) { return x.Info.Listed; });
    Find<TextBlock>("ModsCount").Text = listedCount + " 个模组  ·  " +
      mods.Count(delegate(ModEntry x) { return x.Info.Listed && Toggles(x); }) + " 个可开关";
    // Passing null resets the footer to the default note, so any explicit message must be set
    // after Render.
    Note(null);
  }

  private void Section(StackPanel list, string title, List<ModEntry> items) {
    if (items.Count == 0) return;
    list.Children.Add(new TextBlock {
      Text = title, Foreground = Brush("#d6b878"), FontSize = 10,
      Margin = new Thickness(2, list.Children.Count == 0 ? 6 : 14, 0, 5)
    });
    list.Children.Add(new Border {
      Height = 1, Background = Brush("#8a6d3c"), Margin = new Thickness(0, 0, 0, 8)
    });
    foreach (var mod in items) list.Children.Add(Row(mod));
  }

  private FrameworkElement Row(ModEntry mod) {
    var row = new Border {
      Background = Brush("#0e1b29"), BorderBrush = Brush("#1f3447"),
      BorderThickness = new Thickness(1), Padding = new Thickness(16, 12, 16, 12),
      Margin = new Thickness(0, 0, 0, 8)
    };
    row.MouseEnter += delegate { row.BorderBrush = Brush("#2e4a61"); };
    row.MouseLeave += delegate { row.BorderBrush = Brush("#1f3447"); };
    var grid = new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    // The info column takes the remaining width and the control column is fixed at 290.
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
    var info = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
    var title = new StackPanel { Orientation = Orientation.Horizontal };
    title.Children.Add(new TextBlock {
      Text = mod.Info.Title, FontFamily = new FontFamily("Georgia"), FontSize = 15,
      Foreground = Brush("#f1dca8")
    });
    title.Children.Add(new TextBlock {
      Text = "Mods/" + mod.Name + (mod.Info.Listed ? "" : "  ·  支持组件"), FontSize = 10,
      Foreground = Brush("#6f889a"), Margin = new Thickness(10, 4, 0, 0)
    });
    info.Children.Add(title);
    info.Children.Add(new TextBlock {
      Text = mod.Info.Description, FontSize = 12, Foreground = Brush("#93abbc"),
      Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap
    });
    var status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    // The same status block is handed to the control so that a change can update it in place
    // without rebuilding the row.
    Status(mod, status);
    info.Children.Add(status);
    if (mod.Missing.Count > 0) {
      info.Children.Add(new TextBlock {
        Text = "缺少模组文件： " + string.Join(", ", mod.Missing), FontSize = 11,
        Foreground = Brush("#e8a08e"), Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap
      });
    }
    grid.Children.Add(info);
    var control = Control(mod, status);
    Grid.SetColumn(control, 1);
    grid.Children.Add(control);
    row.Child = grid;
    return row;
  }

  private void Status(ModEntry mod, TextBlock status) {
    status.Visibility = Visibility.Visible;
    if (Toggles(mod)) {
      // Interface labels come from InterfaceNames, with the theme name appended for "layout" when
      // a theme is set; Switchable mods show only off or on.
      Func<string, string> name = delegate(string x) {
        return mod.Kind == ModKind.Interface
          ? InterfaceNames[x] + (x == "layout" && mod.Theme != null ? " · " + ThemeName(mod, mod.Theme) : "") :
               x == "off" ? "关闭" : "开启";
      };
      // A pending switch takes priority over the current state in the status line.
      if (Pending(mod)) {
        status.Text = "◆ 下次点击「开始游戏」时切换为 " + name(mod.Desired) + "。";
        status.Foreground = Brush("#8fe3ec");
      } else {
        status.Text = (mod.Desired == "off" ? "关闭" :
          "● 已启用" + (mod.Kind == ModKind.Interface ? "：" + name(mod.Desired) : ""));
        status.Foreground = Brush(mod.Desired == "off" ? "#6f889a" : "#8fd8b4");
      }
    } else if (mod.Kind == ModKind.Required) {
      status.Text = mod.Reason;
      status.Foreground = Brush("#6f889a");
    } else {
      // Kinds other than toggles and Required get no status line.
      status.Visibility = Visibility.Collapsed;
    }
  }

  private static string ThemeName(ModEntry mod, string id) {
    var theme = mod.Themes.FirstOrDefault(delegate(InterfaceTheme x) { return x.id == id; });
    // Falls back to the raw id when no theme has that id or its name is empty.
    return theme != null && !String.IsNullOrEmpty(theme.name) ? theme.name : id;
  }

  private static bool Pending(ModEntry mod) {
    // A null Applied never counts as pending. Otherwise the mod is pending when the state differs,
    // or for an Interface mod in "layout" when the theme differs: Applied "layout", Desired
    // "layout", AppliedTheme "ember", Theme "jade" is pending; with Desired "on" the theme
    // difference is ignored.
    return mod.Applied != null && (mod.Applied != mod.Desired ||
      (mod.Kind == ModKind.Interface && mod.Desired == "layout" && mod.AppliedTheme != mod.Theme));
  }

  // 在「完整 HUD」按钮下方出现的主题选择器：色点 + 主题名，单选。
  private FrameworkElement ThemePicker(ModEntry mod, TextBlock status, bool locked, out StackPanel options) {
    var picker = new StackPanel {
      HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 9, 0, 0)
    };
    picker.Children.Add(new TextBlock {
      Text = "完整 HUD 主题", FontSize = 10, Foreground = Brush("#d6b878"),
      HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 0, 5)
    });
    // options is handed back through out so Control can enable it when the state changes; it
    // starts enabled only if unlocked and Desired is "layout".
    options = new StackPanel {
      Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
      IsEnabled = !locked && mod.Desired == "layout"
    };
    foreach (var theme in mod.Themes) {
      var id = theme.id;
      string swatch;
      // Theme ids without a known swatch get a neutral grey dot.
      if (!ThemeSwatches.TryGetValue(id, out swatch)) swatch = "#93abbc";
      var content = new StackPanel { Orientation = Orientation.Horizontal };
      content.Children.Add(new Border {
        Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Brush(swatch),
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0)
      });
      content.Children.Add(new TextBlock { Text = ThemeName(mod, id), FontSize = 11 });
      // The group name includes the mod name so radio buttons in different rows stay independent.
      // IsChecked is set before the Checked handler is attached, so the initial selection does not
      // trigger a save.
      var choice = new RadioButton {
        Content = content, GroupName = "Theme-" + mod.Name, IsChecked = mod.Theme == id,
        ToolTip = "完整 HUD 配色：" + ThemeName(mod, id),
        Style = (Style)Find<FrameworkElement>("ModsOverlay").FindResource("ModTheme")
      };
      // Fires only on the button that becomes checked; siblings being unchecked save nothing.
      choice.Checked += delegate { ChangeTheme(mod, id, status); };
      options.Children.Add(choice);
    }
    picker.Children.Add(options);
    return picker;
  }

  private FrameworkElement Control(ModEntry mod, TextBlock status) {
    // The lock is sampled once per build and holds until the next Render.
    var locked = busy();
    if (mod.Kind == ModKind.Interface) {
      var stack = new StackPanel {
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right
      };
      var group = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
      // 只有选择完整 HUD 时才提供配色主题。
      var hint = new TextBlock {
        FontSize = 11, Foreground = Brush("#6f889a"), TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 7, 0, 0), Width = 250,
        HorizontalAlignment = HorizontalAlignment.Right, Text = InterfaceHints[mod.Desired]
      };
      // Stays null until ThemePicker runs after this loop, or stays null for good when there is at
      // most one theme; the closures read it at click time, so they see the picker created later.
      StackPanel themes = null;
      foreach (var state in InterfaceStates) {
        var value = state;
        var option = new RadioButton {
          Content = InterfaceNames[state], GroupName = "Interface-" + mod.Name,
          IsChecked = mod.Desired == state, IsEnabled = !locked,
          Style = (Style)Find<FrameworkElement>("ModsOverlay").FindResource("ModSegment")
        };
        option.Checked += delegate {
          // The hint and theme picker change only after a successful save; a failed save has
          // already rebuilt the rows.
          if (Change(mod, value, status)) {
            hint.Text = InterfaceHints[value];
            if (themes != null) themes.IsEnabled = (value == "layout");
          }
        };
        group.Children.Add(option);
      }
      stack.Children.Add(group);
      stack.Children.Add(hint);
      // 只有一个配色时不必展示主题选择器；
      // 有 2 个及以上配色时才提供选择。
      if (mod.Themes.Count > 1) stack.Children.Add(ThemePicker(mod, status, locked, out themes));
      return stack;
    }
    if (mod.Kind == ModKind.Switchable) {
      // Any Desired value other than "off" shows as enabled.
      var toggle = new CheckBox {
        Content = mod.Desired == "off" ? "已禁用" : "已启用",
        IsChecked = mod.Desired != "off", IsEnabled = !locked,
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        Style = (Style)Find<FrameworkElement>("ModsOverlay").FindResource("ModSwitch")
      };
      toggle.Checked += delegate { if (Change(mod, "on", status)) toggle.Content = "已启用"; };
      toggle.Unchecked += delegate { if (Change(mod, "off", status)) toggle.Content = "已禁用"; };
      return toggle;
    }
    // Other kinds get a read-only badge, with a lock icon and gold styling for Required mods and
    // Reason as the tooltip.
    return new Border {
      BorderBrush = Brush(mod.Kind == ModKind.Required ? "#8a6d3c" : "#2e4a61"),
      BorderThickness = new Thickness(1), Padding = new Thickness(10, 4, 10, 4),
      HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
      ToolTip = mod.Reason, Background = Brush("#0a1521"),
      Child = new TextBlock {
        Text = (mod.Kind == ModKind.Required ? "🔒  " : "") + mod.Lock, FontSize = 10,
        Foreground = Brush(mod.Kind == ModKind.Required ? "#d6b878" : "#93abbc")
      }
    };
  }

  private bool Change(ModEntry mod, string desired, TextBlock status) {
    // While busy, rebuilding reverts the clicked control to the stored value and disables it, and
    // the note is set afterwards because Render resets it. The method returns true only after a
    // save, and callers update their captions only then.
    if (busy()) {
      Render();
      Note("请等待当前启动完成后再更改模组。", true);
      return false;
    }
    try {
      ModCatalog.SetDesired(root, mod, desired);
    } catch (Exception ex) {
      if (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
          ex is InvalidOperationException) {
        // Rereading the catalog after a failed save makes the rows show what is actually stored,
        // not what was clicked. The note follows, since Refresh resets it.
        Refresh();
        Note(mod.Info.Title + " 未更改：" + ex.Message, true);
        return false;
      }
      throw;
    }
    // Status and Pending read the mod as it stands after SetDesired returns.
    Status(mod, status);
    Note(Pending(mod)
      ? "已保存。" + mod.Info.Title + " 将在下次点击「开始游戏」时切换" + (running() ? "（需先关闭所有永恒之塔客户端）。" : "。")
      : "已保存。" + mod.Info.Title + " 保持当前安装状态。");
    return true;
  }

  // 主题独立于界面状态保存。
  private void ChangeTheme(ModEntry mod, string theme, TextBlock status) {
    // Same busy guard and failure handling as Change, but nothing needs the outcome, so no result
    // is returned.
    if (busy()) {
      Render();
      Note("请等待当前启动完成后再更改模组。", true);
      return;
    }
    try {
      ModCatalog.SetTheme(root, mod, theme);
    } catch (Exception ex) {
      if (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
          ex is InvalidOperationException) {
        Refresh();
        Note(mod.Info.Title + " 未更改：" + ex.Message, true);
        return;
      }
      throw;
    }
    Status(mod, status);
    Note(Pending(mod)
      ? "已保存。完整 HUD 将从下次点击「开始游戏」起使用 " + ThemeName(mod, theme) + (running() ? "（需先关闭所有永恒之塔客户端）。" : "。")
      : "已保存。" + mod.Info.Title + " 保持当前安装状态。");
  }

  private void Note(string message, bool problem = false) {
    var text = Find<TextBlock>("ModsNote");
    if (message == null) {
      // With no message, the default is chosen in priority order: read error, then busy, then
      // running, then the normal hint; any of the first three is coloured as a problem.
      problem = error != null || running() || busy();
      message = error ?? (busy() ? "正在准备永恒之塔。启动完成后即可更改模组。" :
        running() ? "永恒之塔正在运行。选项已保存，关闭全部客户端后下次点击「开始游戏」生效。" :
        "选项已立即保存，将在下次点击「开始游戏」时应用。锁定模组由游戏本身加载。");
    }
    text.Text = message;
    text.Foreground = Brush(problem ? "#e8a08e" : "#93abbc");
  }
}
}
