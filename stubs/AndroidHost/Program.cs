// Stand-in for the Android OS launching the app and for the user's fingers on the screen (not rebuilt here):
// installs the app in its folder (ANDROID_APP_DATA, default ~/.android-stub/<package>), starts the launcher
// activity (OnCreate), then runs the main thread's posted work until the app ends. Pages shown and alerts are
// printed by the Android stand-in. Console lines: an alert's button (text or number) answers the alert on top;
// "back" presses the toolbar back button; "type NAME TEXT" fills an entry, "type NAME" empties it (or sets a time/date
// picker); "tap TEXT" taps a button, toolbar item or tab title (or a named image or check box), "tap TEXT #N" the Nth
// (from 0) button with that text, "tap LIST N TEXT" the button of row N of a list; "pick NAME N" selects item N (from 0)
// of a list, picker or radio group; "check NAME N" ticks or unticks the check box of row N of a list; "show" lists what
// the page shows, each list row as its texts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AndroidStub;
using Xamarin.Forms;

Host.Install();
var context = Android.App.Application.Context;
context.StartActivity(context.PackageManager.GetLaunchIntentForPackage(context.PackageName));

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        string answer = line.Trim();
        Host.Post(() =>
        {
            if (Host.PendingAlerts.Count > 0)
            {
                if (!Host.Answer(answer)) Console.WriteLine("? answer with: " + string.Join(" | ", Host.PendingAlerts[^1].Buttons));
            }
            else if (!Touch(answer))
                Console.WriteLine("? no alert pending; commands: back, type NAME [TEXT], tap TEXT [#N], tap LIST N TEXT, pick NAME N, check NAME N, show");
        });
    }
}) { IsBackground = true }.Start();

Host.Run();

static Page Current()
{
    Page page = Application.Current?.MainPage;
    while (page is IPageContainer<Page> container) page = container.CurrentPage;
    return page;
}

// The tabbed page on screen, if any: a tab is chosen by tapping its title.
static TabbedPage Tabs()
{
    Page page = Application.Current?.MainPage;
    while (page is IPageContainer<Page> container && !(page is TabbedPage)) page = container.CurrentPage;
    return page as TabbedPage;
}

// The element and all it holds, a list's header too.
static IEnumerable<Element> All(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.Concat(e is ListView l && l.Header is View h ? new[] { h } : new Element[0]).SelectMany(All));

// On screen: the element and each of its parents visible.
static bool Shown(Element e) => e == null || (!(e is VisualElement v) || v.IsVisible) && Shown(e.Parent);

// The cells of a list's rows, made from its row template as a renderer gets them.
static Cell Row(ListView list, int n) => list.TemplatedItems[n];

// Whether a list, picker or radio group has an item N: a finger can't touch a row that isn't there.
static bool Has(Element e, int n) => n >= 0 && n < (e switch { ListView l => l.TemplatedItems.Count, Picker p => p.Items.Count, XLabs.Forms.Controls.BindableRadioGroup r => r.Items.Count, _ => 0 });

// What a row shows: its texts (with their colour when set), entries [text], check boxes [x], buttons <text>, backgrounds.
static string Shows(Cell cell) => cell is TextCell t ? t.Text + " " + t.Detail : string.Join(" ", All(((ViewCell)cell).View).Where(Shown).Select(v => v switch
{
    Label l when !string.IsNullOrEmpty(l.Text) => l.TextColor == Color.Default ? l.Text : l.Text + " (" + l.TextColor.ToHex() + ")",
    InputView i => "[" + i.Text + "]",
    XLabs.Forms.Controls.CheckBox c => c.Checked ? "[x]" : "[ ]",
    Button b => "<" + b.Text + ">",
    Layout l when l.BackgroundColor != Color.Default => "(background " + l.BackgroundColor.ToHex() + ")",
    _ => null
}).Where(text => text != null));

static bool Touch(string command)
{
    var words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    var page = Current();
    if (words.Length == 0 || page == null) return false;
    var views = All(page).ToList();
    var tabs = Tabs();
    switch (words[0])
    {
        case "back": return Host.PressHome();
        case "show":
            views = views.Where(Shown).ToList();
            foreach (var t in tabs?.Children ?? new List<Page>()) Console.WriteLine("  tab " + t.Title + (t == tabs.CurrentPage ? " (shown)" : ""));
            foreach (var v in views.OfType<InputView>()) Console.WriteLine("  entry " + v.StyleId + " = " + v.Text);
            foreach (var b in views.OfType<Button>()) Console.WriteLine("  button " + b.Text);
            foreach (var t in page.ToolbarItems) Console.WriteLine("  button " + t.Text);
            foreach (var l in views.OfType<ListView>())
            {
                Console.WriteLine("  list " + l.StyleId + " :");
                for (int i = 0; i < l.TemplatedItems.Count; i++) Console.WriteLine("    " + i + ": " + Shows(Row(l, i)));
            }
            foreach (var p in views.OfType<Picker>()) Console.WriteLine("  picker " + p.StyleId + " = " + (p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : "") + " : " + string.Join(" | ", p.Items));
            foreach (var r in views.OfType<XLabs.Forms.Controls.BindableRadioGroup>()) Console.WriteLine("  radio " + r.StyleId + " : " + string.Join(" | ", r.Items.Select(b => (b.Checked ? "[x] " : "[ ] ") + b.Text)));
            foreach (var t in views.OfType<TimePicker>()) Console.WriteLine("  time " + t.StyleId + " = " + t.Time);
            foreach (var d in views.OfType<DatePicker>()) Console.WriteLine("  date " + d.StyleId + " = " + d.Date.ToString("d"));
            foreach (var l in views.OfType<Label>().Where(l => l.StyleId != null)) Console.WriteLine("  label " + l.StyleId + " = " + l.Text);
            foreach (var i in views.OfType<Image>().Where(i => i.GestureRecognizers.Count > 0)) Console.WriteLine("  image " + i.StyleId);
            foreach (var c in views.OfType<XLabs.Forms.Controls.CheckBox>()) Console.WriteLine("  checkbox " + c.StyleId + " = " + c.Checked);
            return true;
        case "type" when words.Length >= 2 && page.FindByName<Element>(words[1]) is InputView input:
            input.Text = words.Length == 3 ? words[2] : "";
            return true;
        case "type" when words.Length == 3 && page.FindByName<Element>(words[1]) is TimePicker time:
            time.Time = TimeSpan.Parse(words[2]);
            return true;
        case "type" when words.Length == 3 && page.FindByName<Element>(words[1]) is DatePicker date:
            date.Date = DateTime.Parse(words[2]);
            return true;
        case "tap" when words.Length >= 2:
            string text = command.Substring(4).Trim();
            Button button;
            if (words.Length == 3 && page.FindByName<Element>(words[1]) is ListView inList && Regex.Match(words[2], @"^(\d+) (.+)$") is Match inRow && inRow.Success && int.TryParse(inRow.Groups[1].Value, out int at) && Has(inList, at))
                button = All(((ViewCell)Row(inList, at)).View).OfType<Button>().FirstOrDefault(b => b.Text == inRow.Groups[2].Value && Shown(b));
            else
            {
                var nth = Regex.Match(text, @"^(.+) #(\d+)$");
                button = views.OfType<Button>().Where(b => b.Text == (nth.Success ? nth.Groups[1].Value : text) && Shown(b)).ElementAtOrDefault(nth.Success ? int.Parse(nth.Groups[2].Value) : 0);
            }
            if (button != null) { ((IButtonController)button).SendClicked(); return true; }
            var item = page.ToolbarItems.FirstOrDefault(t => t.Text == text);
            if (item != null) { ((IMenuItemController)item).Activate(); return true; }
            var tab = tabs?.Children.FirstOrDefault(t => t.Title == text);
            if (tab != null) { tabs.CurrentPage = tab; return true; }
            if (page.FindByName<Element>(text) is View image && image.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap) { tap.SendTapped(image); return true; }
            return false;
        case "check" when words.Length == 3 && int.TryParse(words[2], out int row) && page.FindByName<Element>(words[1]) is ListView rows && Has(rows, row):
            var box = All(((ViewCell)Row(rows, row)).View).OfType<XLabs.Forms.Controls.CheckBox>().First();
            box.Checked = !box.Checked;
            return true;
        case "pick" when words.Length == 3 && int.TryParse(words[2], out int n):
            var found = page.FindByName<Element>(words[1]);
            if (!Has(found, n)) return false;
            if (found is ListView list) list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(n);
            else if (found is Picker picker) picker.SelectedIndex = n;
            else if (found is XLabs.Forms.Controls.BindableRadioGroup radio) radio.Items[n].Checked = true;
            else return false;
            return true;
    }
    return false;
}
