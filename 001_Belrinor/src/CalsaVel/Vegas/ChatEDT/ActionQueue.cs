/*
 * Runs actions one at a time, in arrival order, on a background consumer. Callers on any thread
 * push BaseAction objects into a BlockingCollection, and a single task started in the constructor
 * takes them out and awaits ActionProcessor on each before taking the next. StopProcessing drains
 * what is queued and CancelProcessing abandons it; both block until the consumer ends.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Belrinor.Hub.UI;

namespace CalsaVel.Vegas.ChatEDT
{
    public class ActionQueue
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Task _consumerTask;
        /// <summary>
        /// With no backing collection given, BlockingCollection uses a ConcurrentQueue, which gives
        /// the first-in, first-out order.
        /// </summary>
        private readonly BlockingCollection<BaseAction> _actionQueue = new();
        private readonly MainWindow _parent;
        private readonly log4net.ILog _logger;
        private readonly ActionProcessor _actionProcessor;

        public ActionQueue(MainWindow mainWindow, Config config, string downloadFolder, Vegas vegas, log4net.ILog logger)
        {
            _parent = mainWindow;
            _logger = logger;
            _cancellationTokenSource = new CancellationTokenSource();
            _actionProcessor = new ActionProcessor(mainWindow, config, downloadFolder, vegas, logger);
            // The consumer starts here, so actions can be enqueued as soon as the constructor
            // returns; Task.Run keeps the loop off the caller's thread.
            _consumerTask = Task.Run(() => ProcessActions(_cancellationTokenSource.Token));
        }
        
        public void EnqueueAction(BaseAction action)
        {
            // Once StopProcessing has called CompleteAdding, new actions are silently dropped
            // instead of throwing.
            if (!_actionQueue.IsAddingCompleted)
            {
                _actionQueue.Add(action);
            }
        }

        private async Task ProcessActions(CancellationToken token)
        {
            try
            {
                // Blocks while the queue is empty; ends normally once adding is complete and the
                // queue is drained, or throws OperationCanceledException when the token is
                // cancelled.
                foreach (var action in _actionQueue.GetConsumingEnumerable(token))
                {
                    // A failing action is logged and skipped, so one bad action does not stop the
                    // ones queued behind it.
                    try
                    {
                        await ProcessAction(action);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Action processing failed: " + action.ActionType, ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Action processing canceled.");
            }
        }
        
        public void StopProcessing()
        {
            // Lets the loop finish every action already queued, then end.
            _actionQueue.CompleteAdding();
            _consumerTask.Wait(); // Wait for the consumer to finish processing remaining items
        }

        public void CancelProcessing()
        {
            // An action already running still finishes, since the token is not passed to
            // ProcessAction; actions still queued are left unrun.
            _cancellationTokenSource.Cancel();
            _consumerTask.Wait(); // Wait for the consumer to finish cancellation
        }

        /// <summary>
        /// Process the action. The switch case decides what to do with it.
        /// </summary>
        private async Task ProcessAction(BaseAction action)
        {
            switch (action.ActionType)
            {
                case ActionType.CreateProject:
                    // The cast assumes ActionType matches the runtime class; a mismatch throws
                    // InvalidCastException, which ProcessActions logs.
                    var createProjectAction = (CreateProjectAction)action;
                    _logger.Debug("CreateProjectAction: " + createProjectAction.Title);
                    await _actionProcessor.CreateProject(createProjectAction);
                    break;
                case ActionType.ImportClip:
                    var importClipAction = (ImportClipAction)action;
                    _logger.Debug("ImportClipAction: " + importClipAction.ClipName);
                    await _actionProcessor.ImportClip(importClipAction);
                    break;
                case ActionType.Title:
                    var titleAction = (TitleAction)action;
                    _logger.Debug("TitleAction: " + titleAction.TitleText);
                    await _actionProcessor.Title(titleAction);
                    break;
                case ActionType.AddToProjectMedia:
                    var addToProjectMediaAction = (AddToProjectMediaAction)action;
                    _logger.Debug("AddToProjectMediaAction: " + addToProjectMediaAction.FilePath);
                    await _actionProcessor.AddToProjectMedia(addToProjectMediaAction);
                    break;
                case ActionType.RecordTimelineCursorPosition:
                    var recordTimelineCursorPositionAction = (RecordTimelineCursorPosition)action;
                    _logger.Debug("RecordTimelineCursorPositionAction");
                    await _actionProcessor.RecordTimelineCursorPosition(recordTimelineCursorPositionAction);
                    break;
                case ActionType.SetTimelineCursorPosition:
                    var setTimelineCursorPositionAction = (SetTimelineCursorPosition)action;
                    _logger.Debug("SetTimelineCursorPosition");
                    await _actionProcessor.SetTimelineCursorPosition(setTimelineCursorPositionAction);
                    break;  
                // An ActionType with no case here is logged at Debug level and dropped.
                default:
                    _logger.Debug("Unknown action type");
                    break;
                
            }
            return;
        }
    }
}
