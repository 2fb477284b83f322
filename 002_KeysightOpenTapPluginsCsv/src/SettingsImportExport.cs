/*
 * Converts an annotated object, or a collection of them, into a table of strings and back, for CSV
 * import and export of settings. Export walks the annotations recursively. Each element gets a '*'
 * in the __Index column, scalar members become columns named by their dotted member path, and
 * nested collections are flattened into extra rows with their own 'Name.__Index' columns; the
 * column lists are then transposed into rows. Import reverses this: SetMatrix resizes the
 * collection to the number of '*' rows, transposes back to columns, and WriteMatrixToAnnotation
 * splits the rows into per-element ranges and recurses into sub-collections. After each change, a
 * Write/Read pair keeps the annotations in step with the underlying objects.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using OpenTap;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Keysight.OpenTap.Plugins.Csv
{
    /// <summary>
    /// Class that manages turning object annotations into a matrix and back.
    ///
    /// A table is a list of columns. A column is a list of rows. A row is a single string representation of a value.
    /// The collection-items end in a '*'-wildcard and are expanded with rows as necessary during deserialization.
    ///
    /// Inspect this table for more concrete examples:
    /// Obj | Obj[].Prop | Obj[].SubList.*  | Fix | $Fix.Prop
    /// ------------------------------------------+-------------------
    ///  0  | 1**        | 2 3 4* 5 6 7 8* | 9   | 10
    ///
    /// A row has an "index" value to identify the order of the elements of the list.
    /// </summary>
    public class SettingsImportExport
    {
        /// <summary>
        /// Makes a single non-collection object look like a one-element, fixed-size collection, so
        /// import and export can treat it like a list. Assigning AnnotatedElements is ignored and
        /// NewElement hands back the same element, so the wrapper always reports exactly that one
        /// element.
        /// </summary>
        class SingleElementCollection : ICollectionAnnotation, IFixedSizeCollectionAnnotation
        {
            AnnotationCollection element;

            public SingleElementCollection(AnnotationCollection element)
            {
                this.element = element;
            }

            public bool IsFixedSize { get => true; }

            public IEnumerable<AnnotationCollection> AnnotatedElements
            {
                get => new[] { element };
                set
                {
                }
            }

            public AnnotationCollection NewElement() => element;
        }


        /// <summary>
        /// Element annotations captured in the constructor. Export reads these, and
        /// ResizeCollection starts from them when growing or trimming; they are not refreshed after
        /// a resize.
        /// </summary>
        AnnotationCollection[] items;

        /// <summary>
        /// Index column. Used to map a list of values to an actual value.
        /// </summary>
        internal const string IndexColumnName = "__Index";

        /// <summary>
        /// Finds the index column by its trimmed header; a table without one is rejected with
        /// InvalidDataException rather than imported.
        /// </summary>
        static int FindIndexColumn(string[] headers)
        {
            int index = headers.IndexWhen(h => h.Trim() == IndexColumnName);

            if (index == -1)
            {
                throw new InvalidDataException("The document does not contain a CSV import/export index column and cannot be imported. It may not be a CSV document produced by this plugin.");
            }

            return index;
        }
        
        /// <summary>
        /// Resolves a column header to the member annotation it addresses, relative to a. An exact
        /// match on name or display full name wins; otherwise dotted paths are followed one level
        /// at a time, e.g. 'Settings.Timeout' finds member 'Settings' and recurses with 'Timeout'.
        /// Returns null when nothing matches.
        /// </summary>
        static AnnotationCollection StringToMember(AnnotationCollection a, string header)
        {
            var members = a.Get<IMembersAnnotation>().Members.ToArray();
            var member = members.FirstOrDefault(x => MemberMatchesHeader(x, header));
            
            if (member != null)
                return member;
            

            // Prefixes are tried from shortest to longest, so for 'A.B.C' first 'A' and then 'A.B'
            // are looked up; a longer prefix only matters when a member name itself contains a
            // dot.
            var firstDot = header.IndexOf('.');
            
            // Check if header refers to a nested member. i.e.: MyProp.MySubProp
            while (firstDot > 0)
            {
                var first = header.Substring(0, firstDot);
                var lasts = header.Substring(firstDot+1);
                
                var newMember = members.FirstOrDefault(x => MemberMatchesHeader(x, first));
                
                // If the member has no value yet, create an instance of it.
                if (newMember != null)
                {
                    var anno = newMember.Get<IObjectValueAnnotation>();
                    
                    // A null intermediate object leaves its sub-members nothing to write into, so
                    // one is created when the type allows it; Write pushes it into the owner and
                    // Read refreshes the member annotations to see the new instance.
                    if (anno.Value == null)
                    {
                        var refl = newMember.Get<IReflectionAnnotation>()?.ReflectionInfo;
                        if (refl != null && refl.CanCreateInstance)
                        {
                            anno.Value = refl.CreateInstance();
                            newMember.Write();
                            newMember.Read();        
                        }         
                    }
                    
                    
                    // The first matching prefix decides the result; if the rest of the path does
                    // not resolve beneath it, null is returned without trying longer prefixes.
                    return StringToMember(newMember, lasts);
                }
                firstDot = header.IndexOf('.', firstDot + 1);
            }

            return null;
        }

        /// <summary>
        /// Swaps rows and columns, e.g. two rows of three cells become three rows of two. The width
        /// is taken from the first row, so every row must be at least that long. Null cells become
        /// empty strings, and an empty input gives an empty result.
        /// </summary>
        static string[][] Transpose(string[][] matrix)
        {
            if (matrix.Length == 0)
                return Array.Empty<string[]>();

            var result = new string[matrix[0].Length][];
            for (int i = 0; i < matrix[0].Length; i++)
            {
                result[i] = new string[matrix.Length];
                for (var j = 0; j < matrix.Length; j++)
                {
                    result[i][j] = matrix[j][i] ?? "";
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a matrix (table) from the annotation object specified in the constructor.
        /// </summary>
        /// <returns></returns>
        public string[][] GetMatrix() => Transpose(GetMatrix(items, "")).Where(x => x.Any(v => v.Trim() != string.Empty)).ToArray();

        /// <summary>
        /// Parses newval into the annotated value and writes it back to the owning object. Flags
        /// enums bypass the string-value annotation and go straight through StringConvertProvider.
        /// Other types prefer the string-value annotation and fall back to conversion, where a
        /// failed conversion leaves the current value unchanged.
        /// </summary>
        internal static void AssignAnnotationFromString(AnnotationCollection a, string newval)
        {
            var objectAnnotation = a.Get<IObjectValueAnnotation>();
            var refl = a.Get<IReflectionAnnotation>().ReflectionInfo;
            if (refl.DescendsTo(typeof(Enum)) && refl.HasAttribute<FlagsAttribute>())
            {
                objectAnnotation.Value = StringToObject(newval, refl, a.Source);
            }
            else
            {
                var strVal = a.Get<IStringValueAnnotation>();
                if (strVal != null)
                {
                    strVal.Value = newval;                          
                }                    
                else
                {
                    var valueset = StringToObject(newval, refl, a.Source);
                    if (valueset != null)
                    {
                        objectAnnotation.Value = valueset;
                    }
                }
            }

            
            // Owned annotations write to the source object and are then re-read so the cached
            // annotation values match the object; other annotations are written through the
            // collection.
            if(objectAnnotation is IOwnedAnnotation oa)
            {
                oa.Write(a.Source);
                a.Read();
            }
            else
            {
                a.Write();
            }
        }
        
        
        /// <summary>
        /// Writes one level of the column matrix, with each column headed by its name at entry 0,
        /// into annotation, and recurses into sub-collections. index is the __Index column for the
        /// same rows: each '*' starts a new element, and the rows up to the next '*' belong to it.
        /// </summary>
        static void WriteMatrixToAnnotation(string[] index, string[][] matrix, AnnotationCollection annotation)
        {
            var indexMap = new Dictionary<string, string[]>();
            // Every single collection has an __Index column that specifies the 
            // values of the elements the collection should have.
            var headers = matrix.Select(x => x[0]).ToArray();
            var SeenHeaders = new HashSet<string>();
            // Groups columns under each sub-collection. For 'Steps.__Index' the base name is
            // 'Steps', and every column named 'Steps' or starting with 'Steps.' is handed to that
            // collection instead of being matched as a scalar here.
            foreach (var icol in headers.Where(x => x.EndsWith("."+IndexColumnName)))
            {
                var basename = icol.Substring(0, icol.Length - ("." + IndexColumnName).Length);
                
                indexMap[icol] = headers.Where(x => x != icol && (x == basename || x.StartsWith(basename +".") )).ToArray();
                
                SeenHeaders.Add(icol);
                foreach (var header in indexMap[icol])
                    SeenHeaders.Add(header);
            }

            
            // All headers that we didnt see (because they were part of an index column, skip them for now)
            var remaining = headers.Where(h => !SeenHeaders.Contains(h)).ToArray();
            
            
            
            // Each '*' position is an element start, and index.Length closes the last one. For
            // index ['__Index','*','','*'] the starts are [1,3,4], giving ranges (1,3) and (3,4):
            // element 0 owns rows 1–2 and element 1 owns row 3. The header at position 0 is not
            // '*' and never counts.
            var rowstarts = index == null ? 
                // Scalar value
                new[]{1} :
                // The index of a list must list every index belonging to the list. * means the index continues in another column.
                index.Select((x,i)=> x.Trim() == "*" ? i : -1).Where(i=>i >=0).Concat(new[] { index.Length }).ToArray();
            var ranges = rowstarts.Skip(1).Select((_, i) => (rowstarts[i], rowstarts[i + 1])).ToArray();
            
            bool IsPrimitiveList(TypeData itemtype, IBasicCollectionAnnotation seq)
            {
                if (seq != null && itemtype.DescendsTo(TypeData.FromType(typeof(IEnumerable))))
                {
                    var elementType = itemtype.Type.GetEnumerableElementType();
                    if (elementType != null)
                    {
                        return elementType.IsPrimitive || elementType == typeof(string);
                    }
                }

                return false;
            }
            
            // There is one range per element, so this is the element count the collection must end
            // up with.
            int coljump = ranges.Length;
            var sequence = annotation.Get<ICollectionAnnotation>();
            var annot = annotation.Get<IReflectionAnnotation>()?.ReflectionInfo  as TypeData;
            if (annot != null)
            {
                var basiccol = annotation.Get<IBasicCollectionAnnotation>();
                // Lists of primitives or strings are stored as a single column rather than as
                // elements with members. They are rebuilt directly from that column's values, and
                // the method returns without the per-element pass below.
                if (basiccol != null && IsPrimitiveList(annot, basiccol))
                {
                    // Only the list's own column may be present here; any extra column means the
                    // table does not match this list's layout.
                    if (matrix.Length != 1)
                    {
                        throw new Exception($"Invalid column content for '{headers[0]}'");
                    }
                    
                    var obj = annotation.Get<IObjectValueAnnotation>();
                    if (obj.Value == null && annot.CanCreateInstance)
                    {
                        obj.Value = annot.CreateInstance();
                        if (obj is IOwnedAnnotation oa)
                        {
                            oa.Write(annotation.Source);
                            annotation.Read();
                        }
                        else
                        {
                            annotation.Write();
                        }
                    }

                    var elemType = TypeData.FromType(annot.Type.GetEnumerableElementType());
                    // Each element is parsed from the first row of its range; a value that fails
                    // to convert becomes null in the list.
                    var lst = ranges.Select(x => StringToObject(matrix[0][x.Item1], elemType, annotation.Source)).ToArray();
                    basiccol.Elements = lst;
                    annotation.Write();
                    
                    return;
                }
            }
            
            // Brings the element count to coljump. Surplus elements are dropped from the end, and
            // missing ones come from NewElement, which must produce a value or the element type
            // cannot be determined.
            var annolist = sequence.AnnotatedElements.ToList();
            if (annolist.Count != coljump)
            {
                if (annolist.Count > coljump)
                    annolist.RemoveRange(coljump, annolist.Count - coljump);
                
                while (annolist.Count < coljump)
                {
                    var newelem = sequence.NewElement();
                    if (newelem.Get<IObjectValueAnnotation>().Value == null)
                    {
                        throw new InvalidDataException("Unable to detect element types.");
                    }
                    annolist.Add(newelem);
                }

                sequence.AnnotatedElements = annolist;
                annotation.Write();
                annotation.Read();
            }
            
            
            
            // Here we iterate every column that needs to be matched to a member
            // The outer loop here is the row offset. This lets us give each item in a collection its own column.
            for (int i = 0; i < ranges.Length;i++)
            {
                // Restricts every column to this element's rows while keeping the header at
                // position 0, so lookups by header and nested index columns work on this element
                // alone.
                var (start, end) = ranges[i];
                var submatrix = matrix                      // Sub-matrix of this row specifically
                                                            // and accounting for the column indexes of the subitems
                    .Select(x => new[] { x[0] }.Concat(x.Skip(start).Take(end - start)).ToArray())
                    .ToArray();
                
                var annocol = annolist[i];
                var members = annocol.Get<IMembersAnnotation>().Members.Select(x => (x, x.Get<IMemberAnnotation>().Member)).ToArray();
                
                // Assign all simple (scalar) values
                foreach (var header in remaining)
                {
                    var m = StringToMember(annocol, header);
                    if (m != null)
                    {
                        // A scalar appears once per element, so the first non-blank cell in the
                        // range is taken; an all-blank range assigns the empty string.
                        var obj = submatrix.First(x => x[0] == header).Skip(1).FirstOrDefault(x => x.Trim() != "") ?? string.Empty;
                        AssignAnnotationFromString(m, obj);
                    }
                }
                
                
                // For every sub-collection, each element has a list of values,
                // that element itself may be a collection, where each value has a gotten/global index.
                // The index value lets us map to the correct element.
                foreach (var kvp in indexMap)
                {
                    var icol = kvp.Key;
                    var v = kvp.Value;
                    
                    var header = icol.Substring(0, icol.Length - ("." + IndexColumnName).Length);
                    // Unlike MemberMatchesHeader, this comparison does not trim, and only direct
                    // members are considered, not dotted paths.
                    var member = members.FirstOrDefault(x => x.Member.Name == header || x.Member.GetDisplayAttribute().GetFullName() == header);
                    
                    if (member.x != null)
                    {
                        var subIndex = submatrix.First(x => x[0] == icol);
                        // The selected columns are the row-sliced arrays built for this element,
                        // so renaming their headers below does not alter the caller's matrix.
                        var rows = submatrix.Where(x => v.Contains(x[0])).ToArray();
                        
                        // submatrix should contain the headers of all the contained elements.
                        // but these headers are currently like: MyProperty.MyOtherProp
                        // in the context of the submember, they should be MyOtherProp.
                        foreach (var row in rows)
                        {
                            // A column named exactly like the member is a list of primitives and
                            // keeps its name. The others lose the 'Member.' prefix so headers are
                            // relative to the sub-collection, e.g. 'Steps.Name' becomes 'Name'.
                            if(row[0] != header)
                            {
                                row[0] = row[0].Substring(header.Length+1); 
                            }
                        }
                        
                        // Write the matrix on the member.
                        WriteMatrixToAnnotation(subIndex, rows, member.x);
                    }
                }
                    
            }
        }

        /// <summary>
        /// Grows or trims the top-level collection to len elements, starting from the element list
        /// captured at construction. Write and Read only run when the count actually changed.
        /// </summary>
        void ResizeCollection(int len)
        {
            var collection = annotations.Get<ICollectionAnnotation>();
            var annolist = items.ToList();
            var modified = false;

            if (annolist.Count > len)
            {
                annolist.RemoveRange(len, annolist.Count - len);
                modified = true;
            }
            
            while (annolist.Count < len)
            {
                var newelem = collection.NewElement();
                if (newelem.Get<IObjectValueAnnotation>().Value == null)
                {
                    throw new InvalidDataException("Unable to detect element types.");
                }
                annolist.Add(newelem);
                modified = true;
            }
            
            if (modified)
            {
                collection.AnnotatedElements = annolist;
                annotations.Write();
                annotations.Read();
            }

        }


        /// <summary>
        /// Assigns object annotations based on a string matrix.
        /// </summary>
        /// <param name="values"></param>
        public void SetMatrix(string[][] values)
        {
            int index;
            int len;
            // An empty table has no header row, so the collection is resized to zero and nothing
            // else is written.
            if (values.Length == 0)
            {
                len = 0;
                index = -1;
            }
            else
            {
                index = FindIndexColumn(values[0]);
                // The element count is the number of rows with '*' in the index column; the header
                // row holds the column name and never counts.
                len = values.Count(x => x[index].Trim() == "*");
            }
            ResizeCollection(len);
            
            if (len == 0)
                return;
            
            // Headers are trimmed so they compare equal to the trimmed index header and to member
            // names during matching; data cells keep their whitespace.
            values[0] = values[0].Select(x => x.Trim()).ToArray();
            var indexHeader = values[0][index];
            
            // Transpose
            var allcolumns = Transpose(values);
            
            // The index column is taken out of the column list and passed separately, so it drives
            // the row ranges instead of being matched as a member.
            var idx = allcolumns.First(x => x[0] == indexHeader);
            var cols = allcolumns.Where(x => x != idx).ToArray();

            WriteMatrixToAnnotation(idx, cols, annotations);
        }
        readonly AnnotationCollection annotations;
        /// <summary>
        /// Accepts either a collection annotation or a single object; a single object is wrapped in
        /// SingleElementCollection so export and import see one element.
        /// </summary>
        public SettingsImportExport(AnnotationCollection annotations)
        {
            if (annotations.Get<ICollectionAnnotation>() == null)
            {
                
                annotations = new AnnotationCollection { new SingleElementCollection(annotations) };
                
            }
            this.annotations = annotations;
            var ca = this.annotations.Get<ICollectionAnnotation>();
            items = ca?.AnnotatedElements.ToArray() ?? new[] { annotations };
        }

        /// <summary>
        /// Marker written in the index cell where an element starts, and the empty filler placed
        /// between list blocks.
        /// </summary>
        const string LIST_ENTRY = "*";
        const string LIST_NO_ENTRY = "";

        /// <summary>
        /// Decides which members are exported. Members hidden via Browsable(false) or XmlIgnore are
        /// skipped, and members with OutputAttribute are kept even if read-only. Other members must
        /// be both readable and writable, and reflection data that is not a member is excluded.
        /// </summary>
        private static bool IncludeMember(IReflectionData m)
        {
            if (m.GetAttribute<BrowsableAttribute>()?.Browsable == false)
                return false;

            if (m.GetAttribute<XmlIgnoreAttribute>() != null)
                return false;

            // Always include output properties.
            if (m is IMemberData md)
            {
                if (m.HasAttribute<OutputAttribute>())
                    return true;
                if (md.Writable == false || md.Readable == false)
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when StringConvertProvider cannot parse str as type, so callers cannot tell
        /// a failed parse from a parsed null.
        /// </summary>
        private static object StringToObject(string str, ITypeData type, object context)
        {
            if (StringConvertProvider.TryFromString(str, type, context, out object value))
                
                return value;
            
            return null;
        }

        /// <summary>
        /// Converts a value to text only if that text parses back as the same type. Values that
        /// cannot round-trip, test step parents and null all yield null and are left out of the
        /// table.
        /// </summary>
        private static string ObjectToString(object obj, object context)
        {
            if (obj == null)
            {
                return null;
            }
            if(obj is ITestStepParent)
                return null;
            // Try to see if we can convert to and from a string.
            var type = TypeData.GetTypeData(obj);
            if (type != null)
            {
                if (StringConvertProvider.TryGetString(obj, out var str))
                {
                    if (StringConvertProvider.TryFromString(str, type, context, out _))
                    {
                        return str;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True for any type with an enumerable element type except string, which is enumerable
        /// over chars but exported as a scalar.
        /// </summary>
        static bool IsListType(AnnotationCollection a)
        {
            if(a.Get<IReflectionAnnotation>()?.ReflectionInfo is TypeData td)
            {
                var t = td.Load();
                if (t != null)
                {
                    if (t == typeof(string)) return false;
                    var enumerableType = t.GetEnumerableElementType();
                    // Don't display enumerables as strings.
                    if (enumerableType != null)
                        return true;
                }
            }

            return false;
        }

        static bool IsTestStepParent(AnnotationCollection a) => a.Get<IObjectValueAnnotation>()?.Value is ITestStepParent;

        /// <summary>
        /// Returns the cell text for a, or null when a must not become a scalar cell: a list type
        /// when allowLists is false, or a test step parent. The string-value annotation is
        /// preferred; otherwise the object value must round-trip through ObjectToString.
        /// </summary>
        internal static string GetStringRepresentation(AnnotationCollection a, bool allowLists)
        {
            if (!allowLists && IsListType(a) || IsTestStepParent(a))
                return null;

            var strval = a.Get<IStringValueAnnotation>()?.Value;
            if (strval != null)
                return strval;

            var objval = a.Get<IObjectValueAnnotation>()?.Value;
            if (objval != null)
                return ObjectToString(objval, a.Source);


            return null;
        }

        /// <summary>
        /// Builds the table column by column for items, naming columns with columnPrefix plus a
        /// dotted member path; entry 0 of each column is its header. rowidx is the number of
        /// entries a column must at least have before a new value is added, so columns first seen
        /// late are padded with empty cells to line up.
        /// </summary>
        private static string[][] GetMatrix(AnnotationCollection[] items, string columnPrefix)
        {
            var columnLookup = new Dictionary<string, int>();
            var table = new List<List<string>>();
            int rowidx = 1;

            // Fills the column with empty cells until it has rowidx entries, counting the header.
            void PadColumn(int colidx)
            {
                var cl = table[colidx];
                for (int i = cl.Count; i < rowidx; i++)
                {
                    cl.Add(string.Empty);
                }
            }
            
            // Columns are ordered by first use; a new column starts as just its header and is then
            // padded to the current row.
            List<string> GetOrAddColumn(string name)
            {
                if (!columnLookup.TryGetValue(name, out var colidx))
                {
                    colidx = columnLookup.Count;
                    columnLookup[name] = colidx;
                    table.Add(new List<string>(1){name});
                }

                PadColumn(colidx);
                return table[colidx];
            }

            // Lets us add scalar values.
            void AddScalar(string name, string sv)
            {
                var column = GetOrAddColumn(name);
                column.Add(sv);
            }

            // Appends a block of rows from a nested table. When the column already ends in '*',
            // one empty cell is added and rowidx advanced first, so the block starts one row below
            // that entry.
            void AddList(string name, IEnumerable<string> columnValues)
            {
                var column = GetOrAddColumn(name);
                // This code is kind of delicate.
                if (column.Last() == LIST_ENTRY)
                {
                    column.Add(LIST_NO_ENTRY);
                    rowidx++;
                }

                column.AddRange(columnValues);
            }

            // Merges a nested table column by column. Its __Index column is renamed to indexName,
            // e.g. 'Steps.__Index', or dropped when indexName is null, which is how nested
            // non-list members are merged.
            void AddSubMatrix(string[][] submatrix, string indexName)
            {
                foreach (var row in submatrix)
                {
                    var colname = row[0];
                    var values = row.Skip(1);

                    if (colname == IndexColumnName)
                    {
                        if (indexName == null)
                            continue;
                        colname = indexName;
                    }

                    AddList(colname, values);
                }
            }

            // Every item gets a '*' in the index column before anything else, marking the row
            // where the item starts.
            foreach (var item in items)
            {
                // Add index column.
                AddScalar(IndexColumnName, LIST_ENTRY);
                var disp = item.Get<DisplayAttribute>();

                // Items with no value contribute only their index marker and no other columns.
                if (item.Get<IObjectValueAnnotation>()?.Value == null)
                    continue;

                var sv = GetStringRepresentation(item, false);

                if (sv != null)
                {
                    AddScalar(columnPrefix, sv);
                    rowidx++;
                    continue;
                }

                // A collection item is flattened recursively under the same prefix. rowidx then
                // advances by the nested table's data rows, which is its column length minus the
                // header, so later columns start below them.
                var sublist = item.Get<IBasicCollectionAnnotation>()?.Elements;
                if (sublist != null)
                {
                    var mat = GetMatrix(sublist.Cast<object>().Select(x => AnnotationCollection.Annotate(x)).ToArray(), columnPrefix);
                    if (mat.Length != 0)
                    {
                        rowidx++;
                        var index = (columnPrefix + "." + IndexColumnName);
                        var consumedRows = mat[0].Length - 1;
                        AddSubMatrix(mat, index);
                        rowidx += consumedRows;
                    }

                    continue;
                }

                var available = item.Get<IMembersAnnotation>()?.Members;
                if (available == null)
                    continue;
                // Scalar members come first, then list members, then the rest, each group ordered
                // by display order and then by full name; this fixes the column order of the
                // export.
                var sortedMembers = available.OrderBy(x => GetStringRepresentation(x, false) == null ? 1 : -1) // Scalar values first
                    .ThenBy(x => x.Get<IBasicCollectionAnnotation>() == null ? 1 : -1) // Lists second
                    .ThenBy(x => x.Get<IDisplayAnnotation>()?.Order ?? (double)0) // Then by explicit order
                    .ThenBy(x => x.Get<DisplayAttribute>().GetFullName()) // Then order does not matter, so just do name third
                    .ToArray();
                foreach (var member in sortedMembers)
                {
                    disp = member.Get<DisplayAttribute>();
                    if (member.Get<IMemberAnnotation>()?.Member is IMemberData m && IncludeMember(m))
                    {
                        if (member.Get<IObjectValueAnnotation>()?.Value != null)
                        {
                            var name = (string.IsNullOrEmpty(columnPrefix) ? "" : columnPrefix + ".") + disp.GetFullName();
                            var sval = GetStringRepresentation(member, false);
                            if (sval != null)
                            {
                                AddScalar(name, sval);
                                continue;
                            }

                            // Members that have their own members are exported as a sub-table with
                            // columns named 'Member.Sub…'. Their index column is dropped, and
                            // rowidx moves past the rows they used.
                            if (member.Get<IMembersAnnotation>()?.Members != null)
                            {
                                var mat = GetMatrix(new[] { member }, name);
                                if (mat.Length != 0)
                                {
                                    var consumedRows = mat[0].Length - 1;
                                    AddSubMatrix(mat, null);
                                    
                                    rowidx += consumedRows;
                                }

                                continue;
                            }

                            // Unrepresentable types just won't go in csv.
                        }
                        
                    }
                    
                }
            }

            {
                rowidx++;
            }
            
            // We need to expand every column to the height of the tallest.
            if (table.Count > 0)
            {
                // Pads every column to the height of the tallest, so the transpose in the public
                // GetMatrix gets rows of equal length.
                rowidx = table.Max(column => column.Count);
                for (int i = 0; i < table.Count; i++) PadColumn(i);
            }

            return table.Select(x => x.ToArray()).ToArray();
        }

        /// <summary>
        /// Matches on member name or display full name, both compared after trimming, so stray
        /// spaces around CSV headers do not prevent a match.
        /// </summary>
        internal static bool MemberMatchesHeader(AnnotationCollection member, string header)
        {
            return member.Get<IMemberAnnotation>().Member.Name.Trim() == header.Trim()
                || member.Get<DisplayAttribute>().GetFullName().Trim() == header.Trim();
        }
    }
}
