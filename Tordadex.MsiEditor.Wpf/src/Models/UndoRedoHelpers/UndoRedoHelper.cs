using System;
using System.Collections.Generic;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.MsiDataModel;

namespace Tordadex.MsiEditor.Wpf.Models.UndoRedoHelpers
{
    /// <summary>
    /// The edits of one package, each as the pair of steps that undo and redo it.
    /// </summary>
    public class UndoRedoHelper
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Msi, UndoRedoHelper> helpers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Msi, UndoRedoHelper>();

        /// <summary>The edits of the given package.</summary>
        public static UndoRedoHelper For(Msi msi) => helpers.GetValue(msi, m => new UndoRedoHelper());

        /// <summary>Records a row added to (or, with isAdded false, removed from) a package's table.</summary>
        public static void AddRowOperation(Msi msi, MsiRow row, bool isAdded)
        {
            var table = row.Table;
            Action add = () => { if (row.RowState == MsiRowState.Deleted) table.RestoreRow(row); else table.AddRow(row); };
            Action remove = () => table.RemoveRow(row);
            For(msi).Add(isAdded ? remove : add, isAdded ? add : remove);
        }

        private readonly Stack<Tuple<Action, Action>> undoStack = new Stack<Tuple<Action, Action>>();
        private readonly Stack<Tuple<Action, Action>> redoStack = new Stack<Tuple<Action, Action>>();
        private bool isReplaying;

        /// <summary>Records an edit already made; a new edit clears what could be redone.</summary>
        public void Add(Action undo, Action redo)
        {
            if (isReplaying)
                return;
            undoStack.Push(Tuple.Create(undo, redo));
            redoStack.Clear();
        }

        public bool CanUndo => undoStack.Count > 0;

        public bool CanRedo => redoStack.Count > 0;

        public void Undo()
        {
            if (!CanUndo)
                return;
            var edit = undoStack.Pop();
            Replay(edit.Item1);
            redoStack.Push(edit);
        }

        public void Redo()
        {
            if (!CanRedo)
                return;
            var edit = redoStack.Pop();
            Replay(edit.Item2);
            undoStack.Push(edit);
        }

        public void Clear()
        {
            undoStack.Clear();
            redoStack.Clear();
        }

        private void Replay(Action step)
        {
            isReplaying = true;
            try
            {
                step();
            }
            finally
            {
                isReplaying = false;
            }
        }
    }
}
