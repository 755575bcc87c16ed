/*
 * Media generator browser: the transition browser's view and logic over the host's generator
 * pool, which also picks the generators' favorites file.
 */
using CalsaVel.Vegas;

namespace TransitionWPFLibrary
{
    public class MediaGeneratorWPF : TransitionWPF
    {
        public MediaGeneratorWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGIN_GENERATOR)
        {
        }
    }
}
