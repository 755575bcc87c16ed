/*
 * One render template ("plate") of a format in the render-as list: the host template it stands
 * for, with its name, Guid and file extensions in the shared base model.
 */
using System;

namespace CalsaVel.Vegas
{
    public class PlateItem : RenderItemBase
    {
        private RenderTemplate m_template;

        public RenderTemplate Template
        {
            get { return m_template; }
        }

        public override String Description
        {
            get { return m_template.Notes ?? String.Empty; }
        }

        public PlateItem(RenderTemplate template)
            :
            base(template.Name, template.TemplateGuid, template.FileExtensions)
        {
            m_template = template;
            m_supportsMarkers = template.Renderer != null && template.Renderer.SupportsMarkers;
            m_supportsLinkedProject = template.Renderer != null && template.Renderer.SupportsLinkedProject;
        }
    }
}
