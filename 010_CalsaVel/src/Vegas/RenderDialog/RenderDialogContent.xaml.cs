/*
 * Hosts the template list and the single-template view side by side. After InitializeComponent has
 * created both views, it hands them the same RenderDialogController.
 */
using Microsoft.Win32;
using CalsaVel.Vegas.RenderDialog.Localization;

using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas.VegasControls;

namespace CalsaVel.Vegas.RenderDialog
{
    public partial class RenderDialogContent : System.Windows.Controls.UserControl
    {
        RenderDialogController _controller;

        public RenderDialogContent(RenderDialogController controller)
        {
            _controller = controller;

            InitializeComponent();

            TemplatesView.InjectController(controller);
            TemplateView.InjectController(controller);
        }
    }
}
