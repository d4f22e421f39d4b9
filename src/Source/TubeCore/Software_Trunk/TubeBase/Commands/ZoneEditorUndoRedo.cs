/*
 * Keeps the zone editor's command history in static fields shared across the whole process. The
 * undo list holds applied commands in order, the redo list holds undone ones, and one unfinished
 * pixel command collects strokes while the user draws. Strokes are added through
 * AddLineInfoForCombinedCommand, and FinishCommand must be called to move them into the undo list;
 * any new command clears the redo list. Do and DoBeforeLabelExtraction replay the undo list onto a
 * Graphics. UpdateAfterCommandAction, if set, receives the new CanUndo and CanRedo values after
 * each add, undo, redo or clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ImageUI;
using TubeContracts.Enums;
using TubeContracts.Pattern;

namespace TubeBase.Commands
{
    public class ZoneEditorUndoRedo
    {
        /// <summary>
        /// Drawn by Do after the undo list but not undoable until FinishCommand adds it to the undo
        /// list.
        /// </summary>
        private static DrawPixelBasedCommand unfinishedCommand;
        static List<ICommand> undoCommands = new List<ICommand>();
        static List<ICommand> redoCommands = new List<ICommand>();

        public static bool CanUndo 
        {
            get { return undoCommands.Count > 0; }
        }
        public static bool CanRedo 
        {
            get { return redoCommands.Count > 0; }
        }
        public static Action<bool, bool> UpdateAfterCommandAction;


        /// <summary>
        /// Collects the line of every DrawContourCommand still in the undo list, in order; undone
        /// contours in the redo list are left out.
        /// </summary>
        public static List<LineStruct> EdgeStrokes
        {
            get
            {
                var trackLines = new List<LineStruct>();
                foreach (var command in undoCommands)
                {
                    if (command is DrawContourCommand)
                    {
                        trackLines.Add(((DrawContourCommand)command).Line.Line);
                    }
                }
                return trackLines;
            }
        }

        /// <summary>
        /// Sets the contour flag first, then runs PreliminaryExecute on every command before
        /// executing only the contour commands. The unfinished command is not drawn in this pass.
        /// </summary>
        public static void DoBeforeLabelExtraction(Graphics g)
        {
            DrawContourCommand.ExecutesBeforeLabelExtraction = true;

            foreach (ICommand command in undoCommands)
            {
                command.PreliminaryExecute(g);
            }
            foreach (ICommand command in undoCommands)
            {
                if (command is DrawContourCommand)
                {
                    command.Execute(g);
                }
            }
        }

        /// <summary>
        /// Clears the contour flag, replays every applied command in order, and draws the
        /// unfinished stroke last so it appears on top.
        /// </summary>
        public static void Do(Graphics g)
        {
            DrawContourCommand.ExecutesBeforeLabelExtraction = false;

            foreach (ICommand command in undoCommands)
            {
                command.Execute(g);
            }
            
            if (unfinishedCommand != null) 
            {
                unfinishedCommand.Execute(g);
            }
        }

        /// <summary>
        /// Shifts the redo list as well, so a command redone later lines up with the shifted
        /// content. The unfinished command is not shifted.
        /// </summary>
        public static void Shift(Point p)
        {
            ShiftCommandList(redoCommands, p);
            ShiftCommandList(undoCommands, p);
        }
        private static void ShiftCommandList(List<ICommand> commands, Point p)
        {
            foreach (ICommand command in commands)
            {
                IMoveableObjectCommand goc = command as IMoveableObjectCommand;
                if (goc != null)
                {
                    goc.Move(p);
                }
            }
        }

        /// <summary>
        /// Clears the redo list because undone commands no longer follow from the new history.
        /// </summary>
        public static void AddCommand(ICommand command)
        {
            undoCommands.Add(command);
            redoCommands.Clear();
            if(UpdateAfterCommandAction!=null)
            {
                UpdateAfterCommandAction(CanUndo, CanRedo);
            }
        }

        public static void Undo()
        {
            UndoRedo(redoCommands, undoCommands);
        }
        public static void Redo()
        {
            UndoRedo(undoCommands, redoCommands);
        }

        /// <summary>
        /// Moves the last command of one list to the end of the other. For example, undo [A, B] and
        /// redo [] become [A] and [B] after Undo, and Redo restores them. An empty source list
        /// returns at once with no notification.
        /// </summary>
        private static void UndoRedo(List<ICommand> addCommands, List<ICommand> removeCommands)
        {
            int index = removeCommands.Count - 1;
            if (index < 0)
            {
                return;
            }
            addCommands.Add(removeCommands[index]);
            removeCommands.RemoveAt(index);
            if (UpdateAfterCommandAction != null)
            {
                UpdateAfterCommandAction(CanUndo, CanRedo);
            }
        }
        /// <summary>
        /// The first call creates an eraser or pen command from isFromEraser and zoneType. Later
        /// calls only append the line, so those two arguments have no effect until FinishCommand
        /// starts a new command.
        /// </summary>
        public static void AddLineInfoForCombinedCommand(DrawingLineInfo lineInfo, bool isFromEraser, ZoneType zoneType)
        {
            if (unfinishedCommand == null)
            {
                if (isFromEraser)
                {
                    unfinishedCommand = new DrawEraserCommand(new List<DrawingLineInfo> { lineInfo });
                }
                else
                {
                    unfinishedCommand = new DrawPenCommand(new List<DrawingLineInfo> { lineInfo }, zoneType );
                }
            }
            else
            {
                unfinishedCommand.AddLine(lineInfo);
            }
        }

        /// <summary>
        /// Commits the stroke only if it has lines, then always resets, so the next stroke starts a
        /// fresh command.
        /// </summary>
        public static void FinishCommand()
        {
            if (unfinishedCommand != null && ! unfinishedCommand.IsEmpty)
            {
                AddCommand(unfinishedCommand);
            }
            unfinishedCommand = null;
        }

        /// <summary>
        /// Drops all history and the stroke in progress, then notifies so undo and redo controls
        /// can be disabled.
        /// </summary>
        public static void Clear()
        {
            undoCommands.Clear();
            redoCommands.Clear();
            unfinishedCommand = null;
            if (UpdateAfterCommandAction != null)
            {
                UpdateAfterCommandAction(CanUndo, CanRedo);
            }

        }
    }
}
