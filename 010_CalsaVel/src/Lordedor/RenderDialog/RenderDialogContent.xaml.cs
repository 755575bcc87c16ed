/*
 * Hosts the template list and the single-template view side by side. After InitializeComponent has
 * created both views, it hands them the same RenderDialogController.
 */
using Microsoft.Win32;
using CalsaVel.Lordedor.IECSharpInterop;
using CalsaVel.Lordedor.RenderDialog.Localization;
using CalsaVel.Lordedor.RenderDialog.Renderers;
using static CalsaVel.Lordedor.RenderDialog.Renderers.QSInfo;

using System.Windows;
using System.Windows.Controls;
using CalsaVel.Lordedor.LordedorControls;

namespace CalsaVel.Lordedor.RenderDialog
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
