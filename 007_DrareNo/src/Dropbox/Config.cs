using DrareNo.Core.Tools;
using DrareNo.Core.Connector.Api;
using DrareNo.Core.Connector.Configuration.Model;
using DrareNo.Dropbox.Gui.Views;
using System.Collections.Generic;
using System;
using DrareNo.Core.Connector.Gui.ViewModels;
using DrareNo.Core.Connector.Gui.Views;
using System.Threading.Tasks;

namespace DrareNo.Dropbox
{
    internal class Config : Core.Connector.Configuration.Model.Config
    {
        public Config() : base("DropBox", "Dropbox")
        { 
        }

        /// <summary>
        /// The key must be 16 hex digits: two 8-digit parts derived from this machine's hardware
        /// key. Case is ignored, so upper- and lower-case keys both pass.
        /// </summary>
        public override bool CheckSoftwareKey(string key)
        {
            uint hwKey1 = OSPlatform.GetHardwareKey() + 11 + 0x11046;
            // Odd and even hardware keys are adjusted differently before each rotation, so the two
            // parts never share one formula.
            uint lRotKey1 = (hwKey1 % 2) != 0 ? Core.Tools.Tools.Lrotl(hwKey1 + 10, 2) : Core.Tools.Tools.Lrotl(hwKey1, 2);
            uint lRotKey2 = (hwKey1 % 2) != 0 ? ~Core.Tools.Tools.Lrotr(hwKey1, 4) : ~Core.Tools.Tools.Lrotr(hwKey1 - 5, 4);
            return String.Compare($"{lRotKey1:x8}{lRotKey2:x8}", key, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// The wizard shows these pages in list order: sign-in first, then folder choice, then
        /// conflict rules. The folder page needs an account to browse, so keep this order.
        /// </summary>
        public async override Task<List<WizardPage>> GetWizardPages(Core.Connector.Api.Api api, ConfigurationViewModel wizard)
        {
            List<WizardPage> list = new List<WizardPage>();

            list.Add(new ConnectionPage()
            {
                DataContext = await OAuthPageViewModel.CreateAsync(api, wizard, "Account"),
                Wizard = wizard,
            });

            list.Add(new NodePage()
            {
                DataContext = new NodePageViewModel(api, wizard)
                {
                    Title = "Folder selection",
                },
                Wizard = wizard,
            });

            list.Add(new RulePage()
            {
                DataContext = new RulePageViewModel(api, wizard)
                {
                    Title = "Conflict behaviour configuration",
                },
                Wizard = wizard,
            });

            return list;
        }
    }
}
