/*
 * Builds navigation tree entries for the main window and gathers the subfolders the tree shows. It
 * also holds the small state types used for folder indexing, background jobs, lazy tree loading,
 * search origins and AI document sources. CreateTreeItem makes one entry, and for a directory it
 * attaches expansion through EnableFolderExpansion. AddTreeFolder filters and records one
 * subfolder at a time into a shared list, and stops only on cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIExplorer.Core;
using AIExplorer.Interop;

namespace AIExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The location stored in Tag is what the rest of the window reads back from an item, while
        /// the title is only shown.
        /// </summary>
        private TreeViewItem TreeItem(string title, string location, string? iconPath = null, bool directory = false)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            if (iconPath != null)
            {
                header.Children.Add(new System.Windows.Controls.Image
                {
                    Source = ShellInterop.Icon(iconPath, directory),
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(0, 0, 9, 0)
                });
            }
            else
            {
                // With no icon path, three fixed titles each get their own font glyph and every
                // other title gets one shared fallback glyph.
                header.Children.Add(new TextBlock
                {
                    Text = title == "홈" ? "\uE80F" : title == "즐겨찾기" ? "\uE734" : title == "최근 항목" ? "\uE81C" : "\uE8B7",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    Width = 23,
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            header.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
            var item = new TreeViewItem { Header = header, Tag = location };
            // Only directory items are made expandable, so plain locations never load children.
            if (directory)
                EnableFolderExpansion(item, location);
            return item;
        }

        private void OnScheduleMaximize(object? sender, EventArgs e)
        {
            ScheduleMaximize();
        }

        /// <summary>
        /// Adds at most one entry to found, and may be called in a loop over many folders.
        /// </summary>
        private static void AddTreeFolder(DirectoryInfo folder, CancellationToken token, bool hidden, List<TreeFolderEntry> found)
        {
            // Cancellation is the only failure that reaches the caller.
            token.ThrowIfCancellationRequested();
            // An IO or access error skips this folder silently and leaves the list unchanged.
            try
            {
                FileAttributes attributes = folder.Attributes;
                if (!hidden && (attributes & FileAttributes.Hidden) != 0) return;
                // A reparse point counts as a link only when a target resolves.
                bool link = (attributes & FileAttributes.ReparsePoint) != 0 && folder.LinkTarget != null;
                // If the name is empty, the full path is shown instead.
                found.Add(new TreeFolderEntry(folder.FullName, folder.Name.Length > 0 ? folder.Name : folder.FullName, link));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private sealed record FolderAiSources(FileEntry[] Files, IReadOnlyList<DocumentData> Documents, int Eligible);

        private sealed class FolderIndexJob
        {
            public bool IncludeArchives;
            public IndexFolderDefinition Definition = new IndexFolderDefinition();
            public string Key = "";
            /// <summary>
            /// Awaiting code resumes asynchronously rather than inline on the thread that completes
            /// the job.
            /// </summary>
            public TaskCompletionSource<JobProgress> Completion = new TaskCompletionSource<JobProgress>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private sealed record TreeFolderEntry(string Path, string Name, bool Link);

        /// <summary>
        /// Per-node lazy loading state: Loading and Cancel track an in-flight load, and Shown
        /// counts how many of Folders have been displayed.
        /// </summary>
        private sealed class TreeFolderState
        {
            public TreeFolderSource? Source;
            public bool Loaded;
            public CancellationTokenSource? Cancel;
            public Task? Loading;
            public int Shown;
            public string Path = "";
            public IReadOnlyList<TreeFolderEntry> Folders = Array.Empty<TreeFolderEntry>();
        }

        private sealed class RunningJob
        {
            public Views.TaskProgressWindow? Window;
            public bool Done;
            /// <summary>
            /// The N format gives 32 hex digits with no hyphens.
            /// </summary>
            public string Id = Guid.NewGuid().ToString("N");
            public string Label = "";
            public CancellationTokenSource Cancel = new CancellationTokenSource();
            public bool CanCancel = true;
        }

        private sealed partial record SearchOrigin(FolderSession Owner, string Location, string[] Selection);
    }
}
