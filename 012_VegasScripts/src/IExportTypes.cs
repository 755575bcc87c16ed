/*
 * Contracts for format importers and exporters. An importer brings a whole file into a project in
 * one call, with undo-block callbacks. An exporter is fed bins, media, sequence events, markers
 * and regions, and writes its output in Export.
 */
using CalsaVel.Vegas;
using VegasScripts;

namespace VegasScripts
{
    public interface IImporter
    {
        void Import(string fileName, Vegas vegas, Project project, LogCallback log, System.Action createUndoBlock, System.Action disposeUndoBlock);
    }

    public interface IExporter
    {
        void AddBin(string parentBin, MediaBin bin);
        void AddMediaItem(string parentBin, Media mediaItem);
        void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents);
        void AddSequenceMarker(Marker marker);
        void AddSequenceRegion(Region region);
        void Export();
    }
}
