// Stand-in for the Android OS launching the app and for the user's fingers on the screen (not rebuilt here):
// installs the app in its folder (ANDROID_APP_DATA, default ~/.android-stub/<package>), starts the launcher
// activity (OnCreate), then runs the main thread's posted work until the app ends. Pages shown and alerts are
// printed by the Android stand-in. Console lines: an alert's button (text or number) answers the alert on top;
// "back" presses the toolbar back button; "type NAME TEXT" fills an entry (or sets a time/date picker); "tap TEXT"
// taps a button or toolbar item (or a named image or check box); "pick NAME N" selects item N (from 0) of a list,
// picker or radio group; "check NAME N" ticks or unticks the check box of row N of a list; "show" lists what the page holds.
using System;
using System.Collections.Generic;
using System.Linq;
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
                Console.WriteLine("? no alert pending; commands: back, type NAME TEXT, tap TEXT, pick NAME N, show");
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

static IEnumerable<Element> All(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(All));

static bool Touch(string command)
{
    var words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    var page = Current();
    if (words.Length == 0 || page == null) return false;
    var views = All(page).ToList();
    switch (words[0])
    {
        case "back": return Host.PressHome();
        case "show":
            foreach (var v in views.OfType<InputView>()) Console.WriteLine("  entry " + v.StyleId + " = " + (v as Entry)?.Text + (v as Editor)?.Text);
            foreach (var b in views.OfType<Button>().Where(b => b.IsVisible)) Console.WriteLine("  button " + b.Text);
            foreach (var t in page.ToolbarItems) Console.WriteLine("  button " + t.Text);
            foreach (var l in views.OfType<ListView>()) Console.WriteLine("  list " + l.StyleId + " : " + string.Join(" | ", (l.ItemsSource ?? new object[0]).Cast<object>()));
            foreach (var p in views.OfType<Picker>()) Console.WriteLine("  picker " + p.StyleId + " : " + string.Join(" | ", p.Items));
            foreach (var t in views.OfType<TimePicker>()) Console.WriteLine("  time " + t.StyleId + " = " + t.Time);
            foreach (var d in views.OfType<DatePicker>()) Console.WriteLine("  date " + d.StyleId + " = " + d.Date.ToString("d"));
            foreach (var l in views.OfType<Label>().Where(l => l.StyleId != null && l.IsVisible)) Console.WriteLine("  label " + l.StyleId + " = " + l.Text);
            foreach (var i in views.OfType<Image>().Where(i => i.IsVisible && i.GestureRecognizers.Count > 0)) Console.WriteLine("  image " + i.StyleId);
            foreach (var c in views.OfType<XLabs.Forms.Controls.CheckBox>()) Console.WriteLine("  checkbox " + c.StyleId + " = " + c.Checked);
            return true;
        case "type" when words.Length == 3 && page.FindByName<Element>(words[1]) is InputView input:
            input.Text = words[2];
            return true;
        case "type" when words.Length == 3 && page.FindByName<Element>(words[1]) is TimePicker time:
            time.Time = TimeSpan.Parse(words[2]);
            return true;
        case "type" when words.Length == 3 && page.FindByName<Element>(words[1]) is DatePicker date:
            date.Date = DateTime.Parse(words[2]);
            return true;
        case "tap" when words.Length >= 2:
            string text = command.Substring(4).Trim();
            var button = views.OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible);
            if (button != null) { ((IButtonController)button).SendClicked(); return true; }
            var item = page.ToolbarItems.FirstOrDefault(t => t.Text == text);
            if (item != null) { ((IMenuItemController)item).Activate(); return true; }
            if (page.FindByName<Element>(text) is View image && image.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap) { tap.SendTapped(image); return true; }
            return false;
        case "check" when words.Length == 3 && int.TryParse(words[2], out int row) && page.FindByName<Element>(words[1]) is ListView rows:
            // the check box of row N: no renderer makes the rows, so its cell is made here on the row's item
            var cell = (ViewCell)rows.ItemTemplate.CreateContent();
            cell.BindingContext = rows.ItemsSource.Cast<object>().ElementAt(row);
            var box = All(cell.View).OfType<XLabs.Forms.Controls.CheckBox>().First();
            box.Checked = !box.Checked;
            return true;
        case "pick" when words.Length == 3 && int.TryParse(words[2], out int n):
            var found = page.FindByName<Element>(words[1]);
            if (found is ListView list) list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(n);
            else if (found is Picker picker) picker.SelectedIndex = n;
            else if (found is XLabs.Forms.Controls.BindableRadioGroup radio) radio.Items[n].Checked = true;
            else return false;
            return true;
    }
    return false;
}
