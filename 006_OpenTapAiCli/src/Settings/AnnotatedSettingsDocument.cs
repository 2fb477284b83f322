/*
 * Wraps an OpenTAP settings object, or a chosen object inside it, in an annotation tree and
 * flattens that tree into rows that can be shown and edited. AnnotatedSettingsDocument builds its
 * Rows through AnnotatedSettingsUiModel.BuildRows. Its edit methods set a value, change a
 * multi-selection, invoke an action, or insert or remove a collection item. Every edit goes
 * through Commit, which writes the change, validates, saves the settings and then re-annotates and
 * rebuilds Rows. Row objects obtained before a successful edit still point into the previous tree,
 * while FindRow looks up the new row by its Path. Edit methods return null on success or an error
 * message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using OpenTap;

namespace OpenTap.Ai.Cli.Settings
{
    /// <summary>
    /// One displayed setting: its annotation plus the path and collection context it was found
    /// under. The capability flags are worked out from the annotation each time they are read.
    /// </summary>
    internal sealed class AnnotatedSettingsRow
    {
        public AnnotatedSettingsRow(
            string path,
            string displayName,
            string description,
            AnnotationCollection annotation,
            IReadOnlyList<AnnotationCollection> writeChain,
            int indent = 0,
            bool isCollectionHeader = false,
            bool isObjectCollection = false,
            AnnotationCollection collectionOwner = null,
            string collectionBasePath = null,
            int? collectionItemIndex = null)
        {
            Path = path;
            DisplayName = displayName;
            Description = description;
            Annotation = annotation;
            WriteChain = writeChain;
            Indent = indent;
            IsCollectionHeader = isCollectionHeader;
            IsObjectCollection = isObjectCollection;
            CollectionOwner = collectionOwner;
            CollectionBasePath = collectionBasePath;
            CollectionItemIndex = collectionItemIndex;
            // Never null: an empty list stands in when the model reports no allowed values.
            AllowedValues = AnnotatedSettingsUiModel.AllowedValues(annotation) ?? new List<string>();
        }

        public string Path { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public AnnotationCollection Annotation { get; }
        /// <summary>
        /// Extra annotations that the edit methods write after the row's own annotation, in list
        /// order, so a change can reach its containing objects.
        /// </summary>
        public IReadOnlyList<AnnotationCollection> WriteChain { get; }
        public int Indent { get; }
        public bool IsCollectionHeader { get; }
        public bool IsObjectCollection { get; }
        public AnnotationCollection CollectionOwner { get; }
        public string CollectionBasePath { get; }
        public int? CollectionItemIndex { get; }
        public IReadOnlyList<string> AllowedValues { get; }

        public bool IsAction => Annotation.Get<IMethodAnnotation>() != null;

        public bool CanInvoke => !IsCollectionHeader && IsAction;

        /// <summary>
        /// Both proxies are needed because SetSelectedValues takes candidates from the available
        /// values and stores the choice through the multi-select proxy.
        /// </summary>
        public bool IsMultiSelect
            => Annotation.Get<IMultiSelectAnnotationProxy>() != null
                && Annotation.Get<IAvailableValuesAnnotationProxy>() != null;

        /// <summary>
        /// Gives an empty list when there is no multi-select proxy or nothing is selected;
        /// otherwise each entry is the display text of a selected value.
        /// </summary>
        public IReadOnlyList<string> SelectedValues
            => Annotation.Get<IMultiSelectAnnotationProxy>()
                ?.SelectedValues
                ?.Select(AnnotatedSettingsUiModel.CurrentValueText)
                .ToList() ?? new List<string>();

        /// <summary>
        /// False when there is no member annotation, because the null-conditional chain compares
        /// null with true.
        /// </summary>
        public bool IsSecret
            => Annotation.Get<IMemberAnnotation>()?.Member.TypeDescriptor.DescendsTo(typeof(System.Security.SecureString)) == true;

        /// <summary>
        /// Secret and multi-select rows count as editable even without a string value annotation. A
        /// row without a member annotation is treated as writable.
        /// </summary>
        public bool CanEdit
            => !IsCollectionHeader
                && !IsAction
                && (IsSecret || IsMultiSelect || Annotation.Get<IStringValueAnnotation>() != null)
                && (Annotation.Get<IMemberAnnotation>()?.Member.Writable ?? true);

        /// <summary>
        /// Headers and actions are neither editable nor read-only. For example, a non-writable
        /// member that has a string annotation ends up read-only.
        /// </summary>
        public bool IsReadOnly => !IsCollectionHeader && !IsAction && !CanEdit;

        public string ValueText => AnnotatedSettingsUiModel.CurrentValueText(Annotation);

        /// <summary>
        /// Copies the row with only the item index changed, so the index-taking overloads can
        /// target one item without changing the caller's row.
        /// </summary>
        public AnnotatedSettingsRow WithCollectionItemIndex(int? collectionItemIndex)
            => new AnnotatedSettingsRow(
                Path,
                DisplayName,
                Description,
                Annotation,
                WriteChain,
                Indent,
                IsCollectionHeader,
                IsObjectCollection,
                CollectionOwner,
                CollectionBasePath,
                collectionItemIndex);
    }

    /// <summary>
    /// Table form of a collection: the header row, the column names, and one list of cells for each
    /// item, as built by AnnotatedSettingsUiModel.
    /// </summary>
    internal sealed class AnnotatedSettingsCollectionGrid
    {
        public AnnotatedSettingsCollectionGrid(
            AnnotatedSettingsRow header,
            IReadOnlyList<string> columns,
            IReadOnlyList<IReadOnlyList<AnnotatedSettingsRow>> rows)
        {
            Header = header;
            Columns = columns;
            Rows = rows;
        }

        public AnnotatedSettingsRow Header { get; }
        public IReadOnlyList<string> Columns { get; }
        public IReadOnlyList<IReadOnlyList<AnnotatedSettingsRow>> Rows { get; }
    }

    internal sealed class AnnotatedSettingsDocument
    {
        /// <summary>
        /// Object that is validated and saved after each edit.
        /// </summary>
        private readonly ComponentSettings _settings;
        /// <summary>
        /// Object that gets annotated; it defaults to the settings object itself.
        /// </summary>
        private readonly object _target;
        /// <summary>
        /// Replaced on every Refresh, so annotations held from before a refresh belong to the old
        /// tree.
        /// </summary>
        private AnnotationCollection _root;

        public AnnotatedSettingsDocument(
            AnnotatedSettingsGroup group,
            ComponentSettings settings,
            object target = null,
            AnnotatedSettingsItem item = null)
        {
            Group = group;
            Item = item;
            _settings = settings;
            _target = target ?? settings;
            _root = AnnotationCollection.Annotate(_target);
            Rows = AnnotatedSettingsUiModel.BuildRows(_root);
        }

        public AnnotatedSettingsGroup Group { get; }
        public AnnotatedSettingsItem Item { get; }
        /// <summary>
        /// For example, group "Connections" with item "Instr" gives "Connections: Instr"; without
        /// an item the title is just the group name.
        /// </summary>
        public string Title => Item == null ? Group.Name : Group.Name + ": " + Item.DisplayName;
        public IReadOnlyList<AnnotatedSettingsRow> Rows { get; private set; }

        /// <summary>
        /// Exact ordinal match on Path, returning the first match or null when none matches.
        /// </summary>
        public AnnotatedSettingsRow FindRow(string path)
            => Rows.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.Ordinal));

        public AnnotatedSettingsCollectionGrid BuildCollectionGrid(AnnotatedSettingsRow row)
            => AnnotatedSettingsUiModel.BuildCollectionGrid(row);

        public string InsertCollectionItem(AnnotatedSettingsRow row, int? afterIndex, out string addedPath)
        {
            // A given afterIndex overrides the row's own item index; null keeps whatever index the
            // row already has.
            var selected = afterIndex.HasValue ? row.WithCollectionItemIndex(afterIndex.Value) : row;
            return InsertCollectionItem(selected, out addedPath);
        }

        public string RemoveCollectionItem(AnnotatedSettingsRow row, int itemIndex, out string selectionPath)
            => RemoveCollectionItem(row.WithCollectionItemIndex(itemIndex), out selectionPath);

        public string InsertCollectionItem(AnnotatedSettingsRow row, out string addedPath)
        {
            // Defaults to the row's path so callers have a selection even when the insert fails.
            addedPath = row.Path;
            if (!TryGetCollectionContext(row, out var collectionOwner, out var collection, out var basePath, out var selectedIndex, out var error))
                return error;

            var fixedSize = collectionOwner.Get<IFixedSizeCollectionAnnotation>();
            if (fixedSize?.IsFixedSize == true)
                return "'" + basePath + "' is fixed-size.";

            var elements = collection.AnnotatedElements.ToList();
            // With 3 elements, selecting index 1 inserts at 2, and selecting 5 clamps to 3
            // (append). With no selection the item goes at the end.
            var insertIndex = selectedIndex.HasValue ? Math.Min(elements.Count, selectedIndex.Value + 1) : elements.Count;
            var newItem = collection.NewElement();
            if (newItem == null)
                return "Could not create a new item for '" + basePath + "'.";

            elements.Insert(insertIndex, newItem);
            // This only replaces the element list on the annotation; the change reaches the object
            // when SaveCollectionMutation writes the owner.
            collection.AnnotatedElements = elements;
            addedPath = basePath + "[" + insertIndex + "]";
            return SaveCollectionMutation(collectionOwner);
        }

        public string RemoveCollectionItem(AnnotatedSettingsRow row, out string selectionPath)
        {
            // Kept as the row's path unless the removal succeeds in changing the list.
            selectionPath = row.Path;
            if (!TryGetCollectionContext(row, out var collectionOwner, out var collection, out var basePath, out var selectedIndex, out var error))
                return error;

            var fixedSize = collectionOwner.Get<IFixedSizeCollectionAnnotation>();
            if (fixedSize?.IsFixedSize == true)
                return "'" + basePath + "' is fixed-size.";
            if (!selectedIndex.HasValue)
                return "Select an item in '" + basePath + "' to remove.";

            var elements = collection.AnnotatedElements.ToList();
            if (selectedIndex.Value < 0 || selectedIndex.Value >= elements.Count)
                return "Item index " + selectedIndex.Value + " is out of range for '" + basePath + "'.";

            elements.RemoveAt(selectedIndex.Value);
            collection.AnnotatedElements = elements;
            // The selection moves to the item that took the removed slot, or to the new last item.
            // With 3 items, removing index 2 selects index 1. Removing the only item gives -1, so
            // the selection falls back to the collection path.
            var nextIndex = Math.Min(selectedIndex.Value, elements.Count - 1);
            selectionPath = nextIndex >= 0 ? basePath + "[" + nextIndex + "]" : basePath;
            return SaveCollectionMutation(collectionOwner);
        }

        public string SetValue(AnnotatedSettingsRow row, string value)
        {
            if (!row.CanEdit)
                return "'" + row.DisplayName + "' cannot be edited as text.";

            // Secret rows skip the string annotation and store a SecureString built from the plain
            // text, then write the row and its chain.
            if (row.IsSecret)
                return Commit(
                    "Could not set '" + row.DisplayName + "'",
                    () =>
                    {
                        // NetworkCredential with an empty user name is used only to turn the plain
                        // string into its SecurePassword.
                        row.Annotation.Get<IObjectValueAnnotation>().Value = new NetworkCredential(string.Empty, value).SecurePassword;
                        row.Annotation.Write();
                        foreach (var write in row.WriteChain) write.Write();
                    });

            // Checked again because CanEdit also admits multi-select rows that have no string
            // value annotation.
            var stringValue = row.Annotation.Get<IStringValueAnnotation>();
            if (stringValue == null)
                return "'" + row.DisplayName + "' cannot be edited as text.";

            return Commit(
                "Could not set '" + row.DisplayName + "'",
                () =>
                {
                    stringValue.Value = value;
                    row.Annotation.Write();
                    foreach (var write in row.WriteChain) write.Write();
                });
        }

        public string SetSelectedValues(AnnotatedSettingsRow row, IReadOnlyCollection<string> values)
        {
            if (!row.CanEdit || !row.IsMultiSelect)
                return "'" + row.DisplayName + "' is not an editable multi-selection.";

            return Commit(
                "Could not set '" + row.DisplayName + "'",
                () =>
                {
                    var selectable = row.Annotation.Get<IAvailableValuesAnnotationProxy>();
                    var candidates = selectable.AvailableValues.ToList();
                    // Each requested text must match the display text of exactly one available
                    // value; no match or several matches throws. ToList runs every lookup before
                    // the selection is assigned, so a bad value leaves the selection untouched,
                    // and Commit turns the exception into a message.
                    var selected = values.Select(
                            value =>
                            {
                                var matches = candidates.Where(candidate => AnnotatedSettingsUiModel.CurrentValueText(candidate) == value).ToList();
                                if (matches.Count != 1)
                                    throw new InvalidOperationException("Value '" + value + "' is unavailable or ambiguous.");
                                return matches[0];
                            })
                        .ToList();
                    row.Annotation.Get<IMultiSelectAnnotationProxy>().SelectedValues = selected;
                    row.Annotation.Write();
                    foreach (var write in row.WriteChain)
                        write.Write();
                });
        }

        /// <summary>
        /// The row's own annotation is not written here; only the write chain is written after the
        /// method runs.
        /// </summary>
        public string InvokeAction(AnnotatedSettingsRow row)
        {
            if (!row.CanInvoke)
                return "'" + row.DisplayName + "' is not an invokable action.";
            var method = row.Annotation.Get<IMethodAnnotation>();
            if (method == null)
                return "'" + row.DisplayName + "' is not an invokable action.";

            return Commit(
                "Could not invoke '" + row.DisplayName + "'",
                () =>
                {
                    method.Invoke();
                    foreach (var write in row.WriteChain)
                        write.Write();
                });
        }

        /// <summary>
        /// Returns null when the settings object does not validate itself or every rule passes.
        /// Otherwise it joins the non-blank error messages of the failing rules with "; ".
        /// </summary>
        private string Validate()
        {
            if (!(_settings is IValidatingObject validating))
                return null;
            var messages = validating.Rules.Where(r => !r.IsValid()).Select(r => r.ErrorMessage).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            return messages.Count == 0 ? null : string.Join("; ", messages);
        }

        public void Refresh()
        {
            _root = AnnotationCollection.Annotate(_target);
            Rows = AnnotatedSettingsUiModel.BuildRows(_root);
        }

        private string SaveCollectionMutation(AnnotationCollection collectionOwner)
            => Commit("Could not update collection", collectionOwner.Write);

        /// <summary>
        /// Steps run in a fixed order. A write exception returns the prefixed message and skips
        /// everything else. A validation failure returns the messages without saving, even though
        /// the in-memory values have already changed. A save failure is reported without a refresh.
        /// Only full success rebuilds Rows and returns null.
        /// </summary>
        private string Commit(string operationErrorPrefix, Action write)
        {
            try
            {
                write();
            }
            catch (Exception ex)
            {
                return operationErrorPrefix + ": " + ex.Message;
            }

            var validationError = Validate();
            if (validationError != null) return validationError;
            // Saves the whole settings object, not only the changed member.
            try { _settings.Save(); }
            catch (Exception ex) { return "Changed in memory but failed to save: " + ex.Message; }
            Refresh();
            return null;
        }

        /// <summary>
        /// Works out the collection an edit applies to from the row's collection owner. The base
        /// path falls back to the row path and is filled in before the check, so callers can use it
        /// in their messages even when this fails.
        /// </summary>
        private static bool TryGetCollectionContext(
            AnnotatedSettingsRow row,
            out AnnotationCollection collectionOwner,
            out ICollectionAnnotation collection,
            out string basePath,
            out int? itemIndex,
            out string error)
        {
            collectionOwner = null;
            collection = null;
            basePath = row.CollectionBasePath ?? row.Path;
            itemIndex = row.CollectionItemIndex;
            error = null;

            // Fails when the row has no owner or the owner carries no collection annotation.
            if (row.CollectionOwner?.Get<ICollectionAnnotation>() is not ICollectionAnnotation c)
            {
                error = "'" + row.DisplayName + "' is not part of an editable collection.";
                return false;
            }

            collectionOwner = row.CollectionOwner;
            collection = c;
            return true;
        }
    }
}
