// One window built with the UI library: a themed menu, a navigation list and a FormLayout page.
using ZALVETIA.Installer.UI;

// Builds a single window from a menu whose Exit item closes the form, a left navigation list and a
// page host filled through FormLayout calls, then applies the theme and runs the message loop.
Application.EnableVisualStyles();
var form = new Form { Text = "ZALVETIA UI example", Size = new Size(DarkTheme.WindowMinW, DarkTheme.WindowMinH) };

var menu = new MenuStrip();
var file = new ToolStripMenuItem("File");
file.DropDownItems.Add("Exit", null, (_, _) => form.Close());
menu.Items.Add(file);

var nav = new DarkNavList { Dock = DockStyle.Left, Width = DarkTheme.NavWidth };
nav.Items.AddRange(["Product", "Files", "Registry", "Build"]);
// Starts with Product selected, matching the page header built below.
nav.SelectedIndex = 0;

var host = FormLayout.CreateHost();
FormLayout.AddPageHeader(host, "Product", "Name and version of the package.");
FormLayout.AddSection(host, "Identity");
FormLayout.AddRow(host, "Product name", DarkLayout.CreateTextBox(), DarkLayout.CreateButton("Browse…"));
FormLayout.AddCheckRow(host, new CheckBox { Text = "Let the user choose the install scope" });
FormLayout.AddActions(host, DarkLayout.CreateButton("Save", primary: true), DarkLayout.CreateButton("Cancel"));

form.Controls.Add(host);
// WinForms docks controls in reverse order of addition, so the menu, added last, takes the full
// top edge and the nav list fills the left side beneath it.
form.Controls.Add(nav);
form.Controls.Add(menu);
form.MainMenuStrip = menu;
ThemeHelpers.Apply(form);
Application.Run(form);
