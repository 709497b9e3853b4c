using System.Windows.Forms;
using WindowsRepairAssistant.Ui;
using WindowsRepairAssistant.Views;

namespace WindowsRepairAssistant.Tests;

/// <summary>J1: the main window as Program starts it, every category and tab, and each kind of page.</summary>
public class MainWindowTests
{
    [Fact]
    public void EveryCategoryAndTabOpensItsPageAndTheThemeSwitches()
    {
        Environment.CurrentDirectory = Machine.Folder;
        Ui.Run(() =>
        {
            ApplicationConfiguration.Initialize();
            using var form = new MainForm();
            form.Show();
            var pages = Ui.Field<Dictionary<string, Control>>(form, "pages");
            var details = Ui.Field<RichTextBox>(form, "details");
            Assert.IsType<DashboardView>(pages["home"]);

            foreach (var category in Navigation.Categories)
            {
                Ui.Call(form, "SelectCategory", category.Name);
                for (int tab = 0; tab < category.Pages.Count; tab++)
                {
                    Ui.Call(form, "ShowPage", category.Pages[tab]);
                    Application.DoEvents();
                }
            }

            // A loading page fills with its cards, a live page with its rows.
            Ui.Call(form, "OpenPage", "hardware");
            Ui.WaitFor(() => Ui.All(pages["hardware"]).OfType<InfoCard>().Count() >= 8);
            Ui.Call(form, "OpenPage", "activity");
            Ui.WaitFor(() => Ui.All(pages["activity"]).OfType<DataGridView>().Single().Rows.Count > 0);

            Theme.SetDark(true);
            Assert.Equal((Theme.Dark.Surface, Theme.Dark.Text), (details.BackColor, details.ForeColor));
            Assert.Equal("Light mode", Ui.Field<RoundedButton>(form, "themeButton").Text);
            Theme.SetDark(false);
        });
    }
}
