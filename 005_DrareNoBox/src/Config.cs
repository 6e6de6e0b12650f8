/*
 * Box-specific connector configuration, passing "Box" for both base constructor arguments. It
 * accepts a software key only if it matches one derived from this machine's hardware key. It also
 * supplies the setup wizard's pages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareNo.Core.Connector.Api;
using DrareNo.Core.Connector.Gui.ViewModels;
using DrareNo.Core.Connector.Gui.Views;
using DrareNo.Core.Tools;

namespace DrareNo.Box;

internal class Config : Core.Connector.Configuration.Model.Config
{
    public Config() : base("Box", "Box")
    {
    }

    public override bool CheckSoftwareKey(string key)
    {
        var rawHardwareCode = OSPlatform.GetHardwareKey();
        // firstKey's parity decides whether an offset is applied before each rotation. The two
        // results are joined as hex, each padded to at least eight digits, and compared with the
        // given key ignoring case.
        var firstKey = rawHardwareCode + 11u + 69712u;
        var secondKey = firstKey % 2 != 0 ? Tools.Lrotl(firstKey + 10u, 2) : Tools.Lrotl(firstKey, 2);
        var thirdKey = firstKey % 2 != 0 ? ~Tools.Lrotr(firstKey, 4) : ~Tools.Lrotr(firstKey - 5u, 4);
        var newKey = $"{secondKey:x8}{thirdKey:x8}";
        return string.Compare(newKey, key, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Pages come in this order: account, folder selection, conflict rules, and all of them share
    /// the same api and wizard. The OAuth view model is awaited while the list is being built.
    /// </summary>
    public override async Task<List<WizardPage>> GetWizardPages(Core.Connector.Api.Api api, ConfigurationViewModel wizard)
    {
        return new List<WizardPage>
        {
            new Gui.Views.ConnectionPage
            {
                DataContext = await OAuthPageViewModel.CreateAsync(api, wizard, "Account"),
                Wizard = wizard
            },

            new Gui.Views.NodePage
            {
                DataContext = new NodePageViewModel(api, wizard) { Title = "Folder selection" },
                Wizard = wizard
            },
            new Gui.Views.RulePage
            {
                DataContext = new RulePageViewModel(api, wizard) { Title = "Conflict behaviour configuration" },
                Wizard = wizard
            },
        };
    }
}
