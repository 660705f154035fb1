/*
 * Undo and redo built from whole-project snapshots. CaptureChange records the current project
 * unless undo is not yet set up, a restore is under way or _loading marks a long operation. Step
 * saves pending edits first, moves through the history and hands the entry to Restore, which
 * applies it and rebuilds the picture list. Snapshots refer to images by path, and _knownAssets
 * maps each path ever seen to its ImageAsset so a restore can map paths back to loaded assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Caldaren.Core;

namespace Caldaren.App;

public partial class MainWindow
{
    private void CaptureChange()
    {
        if (_undoTimer is null || _restoring || _loading is not null)
            return;
        // Buttons are refreshed only when Record reports that the history changed.
        if (_history.Record(Snapshot()))
            UpdateUndoButtons();
    }

    private UndoHistory<ProjectSnapshot>.Entry Snapshot()
    {
        var project = BuildProject();
        int page = project.Page;
        project.Page = 0; // edited state doesn't record which page is showing
        // Every asset in frames or the list is remembered by path and never removed here, so older
        // snapshots can still find images deleted since.
        foreach (var frame in _pages.Pages.SelectMany(p => p.Frames))
            if (frame.Image is { } image)
                _knownAssets[image.Path] = image;
        foreach (var image in ImageList.Items.OfType<ImageAsset>())
            _knownAssets[image.Path] = image;
        // The shown page travels in the entry rather than the snapshot, so undo returns to the
        // page that was showing.
        return new(ProjectSnapshot.Create(project, _history.Current?.State), page);
    }

    private void ResetUndo()
    {
        _history.Reset(Snapshot());
        UpdateUndoButtons();
    }

    private void UpdateUndoButtons()
    {
        UndoButton.IsEnabled = _history.CanUndo;
        RedoButton.IsEnabled = _history.CanRedo;
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    private void Undo() => Step(_history.Undo, "Kumottu.", "Ei kumottavaa.");

    private void Redo() => Step(_history.Redo, "Tehty uudelleen.", "Ei tehtävää uudelleen.");

    private void Step(Func<UndoHistory<ProjectSnapshot>.Entry?> move, string done, string nothing)
    {
        // Undo and redo are ignored while a download or enlargement is running.
        if (_loading is not null)
            return;
        CaptureChange(); // pending edits become a state the opposite step can get back to
        if (move() is not { } entry)
        {
            SetStatus(nothing, false);
            return;
        }
        Restore(entry);
        SetStatus(done, false);
    }

    private void Restore(UndoHistory<ProjectSnapshot>.Entry entry)
    {
        // While set, CaptureChange calls made as the project is applied record nothing.
        _restoring = true;
        try
        {
            var data = entry.State.ToData();
            data.Page = entry.Page;
            ApplyProject(data, _knownAssets, repaint: false);
            RestoreImageList(data.Images);
            // The current entry is replaced by a snapshot of the state actually applied.
            _history.SetCurrent(Snapshot());
        }
        catch (InvalidDataException error)
        {
            ShowError("Kumoaminen epäonnistui", error);
            // An unreadable snapshot shows an error and restarts history from whatever state is
            // now on screen.
            ResetUndo();
        }
        finally
        {
            _restoring = false;
        }
        UpdateUndoButtons();
        View.Focus();
    }

    private void RestoreImageList(IReadOnlyList<string> paths)
    {
        // The same paths in the same order, compared case-insensitively, leave the list alone and
        // keep its selection.
        if (ImageList.Items.OfType<ImageAsset>().Select(a => a.Path)
            .SequenceEqual(paths, StringComparer.OrdinalIgnoreCase))
            return; // untouched since the snapshot was taken
        ImageList.Items.Clear();
        foreach (string path in paths)
            if (_knownAssets.TryGetValue(path, out var asset))
                ImageList.Items.Add(asset);
        UpdateListButtons();
    }
}
