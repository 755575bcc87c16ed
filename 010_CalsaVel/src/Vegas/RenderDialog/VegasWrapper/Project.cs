/*
 * Wraps a project and the Vegas instance for the render dialog, giving its name, folder, length,
 * loop region and audio and video wrappers. Lengths come back in milliseconds, and an untitled
 * project gets a localized name and no location. SwapProxyFiles replaces proxy media in the pool
 * with their originals as one undoable step.
 */
using CalsaVel.Vegas.RenderDialog.Localization;
using System;

namespace CalsaVel.Vegas.RenderDialog.VegasWrapper
{
  public class Project : IProject
  {
    private CalsaVel.Vegas.Vegas _vegas;
    private CalsaVel.Vegas.Project _project;
    public Project(CalsaVel.Vegas.Project project, CalsaVel.Vegas.Vegas vegas)
    {
      _vegas = vegas;
      _project = project;
      Video = new VideoProperties(_project.Video);
      Audio = new AudioProperties(_project.Audio);
    }

    public string RenderPath
    {
      get { return _project.RenderPath; }
      set { _project.RenderPath = value; }
    }

    public string Name
    {
      get
      {
        if (!_project.IsUntitled)
          return System.IO.Path.GetFileNameWithoutExtension(_project.FilePath);

        // An untitled project has no file path, so a localized placeholder name is used instead.
        return CalsaVel.Vegas.RenderDialog.Localization.RenderDialog.UntitledProjectName;
      }
    }

    public string Location
    {
      get
      {
        if (_project.IsUntitled)
          return null;

        return System.IO.Directory.GetParent(_project.FilePath).FullName;
      }
    }

    public IVideoProperties Video { get; }
    public IAudioProperties Audio { get; }
    public double Length
    {
      get
      {
        return _project.Length.ToMilliseconds();
      }
    }

    public RenderArgs CreateRenderArgsFrom()
    {
      return new RenderArgs(_project);
    }

    public double LoopRegionLength
    {
      get { return _vegas.Transport.LoopRegionLength.ToMilliseconds(); }
    }

    /// <summary>
    /// A zero-length loop region counts as no loop region.
    /// </summary>
    public bool HasLoopRegion => LoopRegionLength > 0;

    public void SwapProxyFiles()
    {
      using (new UndoBlock(_project, Localization.RenderDialog.SwapProxyTitle))
      {
        // Media carrying a string under this key have it treated as the path of the media to swap
        // in.
        Guid keyProxy = new Guid(0x19B1DB9B, 0xD95A, 0x4DE7, 0x94, 0xAD, 0xC6, 0xD4, 0xF7, 0x6F, 0x40, 0x39);

        var mediaPool = _project.MediaPool;

        // The pool is copied first so AddMedia, which changes the pool, does not alter the
        // collection being enumerated.
        System.Collections.Generic.List<Media> medias = new System.Collections.Generic.List<Media>();

        foreach (var Media in mediaPool)
          medias.Add(Media);

        foreach (var media in medias)
        {
          // Swaps only when both names match without folder or extension, e.g. "clip.abc" and
          // "clip.mp4" both give "clip".
          if (media.CustomData.GetObject(keyProxy) is string mediaPath
              && System.IO.Path.GetFileNameWithoutExtension(media.KeyString) == System.IO.Path.GetFileNameWithoutExtension(mediaPath))
          {
            // An existing pool entry for the path is reused; otherwise the file is added to the
            // pool.
            Media mainMedia = mediaPool.Find(mediaPath) ?? mediaPool.AddMedia(mediaPath);

            media.ReplaceWith(mainMedia);
          }
        }
      }
    }

    public void ShowMultichannelMappingDialog(System.Windows.Forms.IWin32Window win) => _project.ShowMultichannelMappingDialog(win);
  }
}
