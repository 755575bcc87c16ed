/*
 * Loads an XML style sheet, merges in any sheets it includes, and uses its ordered list of style
 * elements both to choose which widgets to create for a property and to set properties on those
 * widgets. Each element carries a class selector and an id selector. These are parsed into
 * PatternNode trees and matched against a widget's type and id, then against the types and ids of
 * its Widget ancestors. Every matching scan runs from the last element to the first, and a Tags
 * set records what is already decided, so later-declared elements take precedence. CreateWidgets
 * picks control elements and calls CreateWidget, which builds the widget, inserts it into the
 * parent and then runs ApplyStyleSheet with the non-control elements. The static helpers turn
 * property bindings and enum fields into display names through DisplayAttribute and ResManager.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// The XmlInclude lets XmlSerializer accept System.Drawing.Color wherever a member is declared
    /// as Object, such as XmlBinding.Data.
    /// </summary>
    [XmlInclude(typeof(System.Drawing.Color))]
    public class StyleSheet
    {
        /// <summary>
        /// A selector pair shared by style elements: Class is matched against a widget's runtime
        /// type and Id against an id string, each through its compiled PatternNode tree.
        /// </summary>
        public class Element
        {
            /// <summary>
            /// One node of a parsed selector. A leaf holds nodePattern. An inner node holds
            /// subPatterns stored right to left, so index 0 is the segment that must match the
            /// widget itself and later entries match its ancestors. orSubSequence turns the
            /// children into alternatives tested against the same sample, and softlink on a child
            /// lets it match any later ancestor instead of only the next one.
            /// </summary>
            public class PatternNode
            {
                /// <summary>
                /// Returns the index of the ')' that balances the '(' at indexOpen by counting
                /// depth from 1, or -1 if the string ends first. Example: for "(a(b))c" with
                /// indexOpen 0, depth becomes 2 at index 2, 1 at index 4 and 0 at index 5, which is
                /// returned.
                /// </summary>
                public static int FindClosingParenthesis(int indexOpen, string pattern)
                {
                    int parenthDepth = 1;
                    for (int i = indexOpen + 1, patLen = pattern.Length; i < patLen; ++i)
                    {
                        if (pattern[i] == '(')
                        {
                            ++parenthDepth;
                        }
                        else if (pattern[i] == ')')
                        {
                            --parenthDepth;
                            if (parenthDepth == 0)
                            {
                                return i;
                            }
                        }
                    }
                    return -1;
                }

                /// <summary>
                /// Parses the selector left to right, taking the first '(', '&gt;' or '|' on each
                /// pass and inserting the text to its left at index 0 of subPatterns, so the
                /// finished list runs from the rightmost segment to the leftmost. Example: "A ~&gt;
                /// B" first inserts A with softlink set; the loop then stops at "B", which is
                /// inserted last, leaving [B, A]. Text without any operator becomes a leaf.
                /// </summary>
                public PatternNode(String pattern)
                {
                    do
                    {
                        pattern = pattern.Trim();
                        int symbol = pattern.IndexOfAny(new char[] { '(', '>', '|' });
                        if (symbol < 0)
                        {
                            break;
                        }

                        switch (pattern[ symbol])
                        {
                            case '(':
                                {
                                    // A parenthesized group becomes one nested node parsed
                                    // recursively; an unbalanced '(' throws.
                                    int closeIndex = FindClosingParenthesis(symbol, pattern);
                                    if (closeIndex < 0)
                                    {
                                        throw new Exception(pattern + ": missing closing parenthesis");
                                    }
                                    subPatterns.Insert(0, new PatternNode(pattern.Substring(symbol + 1, closeIndex - symbol - 1)));
                                    // If the group ends the string, pattern becomes empty and the
                                    // do-while ends.
                                    pattern = (closeIndex == pattern.Length - 1) ? String.Empty : pattern.Substring(closeIndex + 1);
                                }
                                break;

                            case '>':
                                // The text before '>' must end in '-' for a direct-parent link or
                                // '~' for an any-ancestor link; the marker is stripped before the
                                // text is parsed.
                                String leftStrip = pattern.Substring(0, symbol).Trim();
                                bool softlink = false;

                                if (leftStrip.EndsWith("-"))
                                {
                                    softlink = false;
                                    leftStrip = leftStrip.TrimEnd(new char[] { '-' });
                                }
                                else if (leftStrip.EndsWith("~"))
                                {
                                    softlink = true;
                                    leftStrip = leftStrip.TrimEnd(new char[] { '~' });
                                }
                                else
                                {
                                    throw new Exception("> symbol not preceded by ~ or -");
                                }

                                // An empty left side means the link follows a group just parsed,
                                // as in "(A|B) ~> C", so the flag goes on that group node at index
                                // 0 instead of adding an empty node.
                                if (leftStrip == String.Empty && subPatterns.Count > 0)
                                {
                                    subPatterns[0].softlink = softlink;
                                }
                                else
                                {
                                    subPatterns.Insert(0, new PatternNode(leftStrip, softlink));
                                }
                                pattern = pattern.Substring(symbol + 1);
                                break;

                            case '|':
                                // '|' marks this whole node as an alternation, and each
                                // alternative is parsed as its own node. Example: "A|B" gives [B,
                                // A] with orSubSequence true, and IsMatch accepts a sample
                                // matching either one.
                                orSubSequence = true;
                                subPatterns.Insert(0, new PatternNode(pattern.Substring(0, symbol)));
                                pattern = pattern.Substring(symbol + 1);
                                break;
                        }

                    } while (pattern != String.Empty);

                    // With no operator found, the remaining trimmed text is the leaf pattern.
                    // Otherwise, leftover text after the last operator is the rightmost segment
                    // and goes to index 0.
                    if (subPatterns.Count == 0)
                    {
                        nodePattern = pattern;
                    }
                    else
                    {
                        if (pattern != String.Empty)
                        {
                            subPatterns.Insert(0, new PatternNode(pattern));
                        }
                    }
                }

                /// <summary>
                /// Used for the left side of '&gt;' so the link flag is stored on the node that
                /// stands for the ancestor.
                /// </summary>
                private PatternNode(String pattern, bool softlink) : this(pattern)
                {
                    this.softlink = softlink;
                }

                /// <summary>
                /// Matches one leaf against a sample, with '*' acting as a wildcard only at the
                /// ends. A leading '*' tests the end of the sample, a trailing one tests the start,
                /// both together test containment, and none requires equality. All '*' characters
                /// are removed first, so a pattern of only stars matches anything. Example:
                /// "*Editor" matches "My.TextEditor" via EndsWith.
                /// </summary>
                private bool IsSimpleMatch(String pattern, String sample)
                {
                    bool fromFirstChar = pattern.StartsWith("*");
                    bool toLastChar = pattern.EndsWith("*");
                    pattern = pattern.Replace("*", "");

                    if (pattern == String.Empty)
                    {
                        return true;
                    }

                    if (fromFirstChar == true && toLastChar == true)
                    {
                        return sample.Contains(pattern);
                    }
                    else if (fromFirstChar == true)
                    {
                        return sample.EndsWith(pattern);
                    }
                    else if (toLastChar == true)
                    {
                        return sample.StartsWith(pattern);
                    }

                    return pattern == sample;
                }

                /// <summary>
                /// Getters that read the sample from an ancestor node while IsMatch climbs: ids for
                /// Id selectors, with null becoming empty, and runtime types for Class selectors.
                /// </summary>
                private delegate Object SampleGetter(Node parent);
                private Object IdGetter(Node node)
                {
                    if (node.Id != null) return node.Id;
                    return String.Empty;
                }
                private Object TypeGetter(Node node)
                {
                    return node.GetType();
                }

                /// <summary>
                /// sampleObject belongs to the widget being tested, and parent to the node above
                /// it. Sub-patterns are tried from index 0. After a match, or after a failed soft
                /// link, the walk moves to the nearest Widget at or above parent, reads its sample
                /// through sampleGet and steps parent up once more. A failed hard link ends the
                /// walk, so a sequence matches only when every sub-pattern matched, while an
                /// alternation needs one match.
                /// </summary>
                private bool IsMatch(Node parent, Object sampleObject, SampleGetter sampleGet)
                {
                    if (subPatterns.Count == 0)
                    {
                        // this is a leaf node - test for match against simple pattern

                        String pattern = nodePattern;
                        // Type samples give their full name through ToString, so class leaves
                        // compare against the namespace-qualified type name.
                        String sample = sampleObject.ToString();

                        // A leading '$' compares against the name of the direct base type instead,
                        // so it expects sampleObject to be a Type; a type with no base type never
                        // matches.
                        if (pattern.StartsWith("$") == true) // in the meta-class space
                        {
                            pattern = pattern.Substring(1).Trim();
                            Type type = (Type)sampleObject;
                            if (type.BaseType == null) return false;
                            sample = type.BaseType.ToString();
                        }

                        return IsSimpleMatch(pattern, sample);
                    }

                    int matchCount = 0;
                    for (int i = 0; i < subPatterns.Count; ++i)
                    {
                        PatternNode subPattern = subPatterns[i];
                        string sample = sampleObject.ToString();
                        if (subPattern.IsMatch(parent, sampleObject, sampleGet) == true)
                        {
                            ++matchCount;
                            if (orSubSequence == true)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // A failed soft link decrements i so that, after the walk moves up
                            // below, the same sub-pattern is retried against the next ancestor.
                            // Example: with [B, A soft], A is tried against each Widget ancestor
                            // until one matches or the top is reached.
                            if (subPattern.softlink == true)
                            {
                                --i; // repeat this subPattern evaluation
                            }
                            else
                            {
                                // In an alternation, a failed option moves on to the next option
                                // against the same sample and skips the upward walk.
                                if (orSubSequence == false)
                                {
                                    break;
                                }
                                continue;
                            }
                        }

                        // Reaching the top ends the loop; in a sequence, untried sub-patterns
                        // leave matchCount short, so the result is false.
                        if (parent == null)
                        {
                            break;
                        }

                        // Non-Widget containers between widgets are skipped, so only Widget
                        // ancestors are tested.
                        if ((parent is Widget) == false)
                        {
                            parent = parent.GetParentOfType(typeof(Widget));
                        }

                        if (parent == null)
                        {
                            break;
                        }
                        sampleObject = sampleGet(parent);
                        parent = parent.Parent;
                    }
                    return orSubSequence ? matchCount > 0 : matchCount == subPatterns.Count;
                }

                /// <summary>
                /// Entry points used by Element.IsMatch: the first sample is given directly, and
                /// ancestors are then read as ids or as types.
                /// </summary>
                public bool IsIdMatch(Node parent, String sample)
                {
                    return IsMatch(parent, sample, IdGetter);
                }

                public bool IsClassMatch(Node parent, Type type)
                {
                    return IsMatch(parent, type, TypeGetter);
                }

                private List<PatternNode> subPatterns = new List<PatternNode>();
                private String nodePattern;

                private bool softlink;
                private bool orSubSequence;
            }

            public Element(String classSelector, String idSelector)
            {
                Class = classSelector;
                Id = idSelector;
            }

            public Element()
            {
            }

            /// <summary>
            /// Every assignment, including the one XmlSerializer makes when reading the attribute,
            /// rebuilds classPatterns from the new text; ExpandStyleSheetElements relies on this
            /// when it rewrites selectors.
            /// </summary>
            [XmlAttribute("class")]
            public String Class
            {
                get { return classSelector; }
                set { classSelector = value; classPatterns = new PatternNode(value); }
            }

            [XmlAttribute("id")]
            public String Id
            {
                get { return idSelector; }
                set { idSelector = value; idPatterns = new PatternNode(value); }
            }

            /// <summary>
            /// Set by ExpandStyleSheetElements to the Path of the sheet the element came from,
            /// keeping the innermost sheet's path for nested includes; empty for elements written
            /// directly in the loaded sheet.
            /// </summary>
            public string OriginalStyleSheetPath
            {
                get { return originalStyleSheetPath; }
                set { originalStyleSheetPath = value; }
            }

            /// <summary>
            /// A null or empty selector places no constraint, so an element with neither selector
            /// matches every widget; otherwise each non-empty selector must match.
            /// </summary>
            public bool IsMatch(Node parent, Type type, String id)
            {
                if (Class != null && Class != String.Empty)
                {
                    if (classPatterns.IsClassMatch(parent, type) == false)
                    {
                        return false;
                    }
                }

                if (Id != null && Id != String.Empty)
                {
                    if (idPatterns.IsIdMatch(parent, id) == false)
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Selectors default to empty so that missing attributes match everything. The pattern
            /// fields stay null until a selector is assigned, and IsMatch checks the strings before
            /// touching them.
            /// </summary>
            private String classSelector = String.Empty;
            private String idSelector = String.Empty;
            private String originalStyleSheetPath = String.Empty;
            private PatternNode classPatterns;
            private PatternNode idPatterns;
        }

        /// <summary>
        /// One style entry. With a control attribute it describes a widget that CreateWidgets
        /// creates for a property; without one it lists property values that ApplyStyleSheet sets
        /// on matching widgets.
        /// </summary>
        public class StyleElement : Element
        {
            public StyleElement() { }

            /// <summary>
            /// Target/value pairs. The targets "StyleSheet" and "Skin" are not applied as widget
            /// properties; PostDeserialize and GetSkin read them instead.
            /// </summary>
            [XmlElement("property")]
            public List<XmlBinding> Properties
            {
                get { return properties; }
            }

            /// <summary>
            /// Copied onto a created widget by CreateWidgets, taking values from the display name
            /// or from a member of the bound property's value.
            /// </summary>
            [XmlElement("binding")]
            public List<Binding> Bindings
            {
                get { return bindings; }
            }

            /// <summary>
            /// A type name for Type.GetType, or "auto" to let the EditorFactory decide. An empty
            /// string still claims the tag without creating anything.
            /// </summary>
            [XmlAttribute("control")]
            public String ControlClass
            {
                get { return controlClass; }
                set { controlClass = value; }
            }

            /// <summary>
            /// Within one CreateWidgets call, only the last-declared matching element with a given
            /// tag creates a widget, and the tag starts that widget's id.
            /// </summary>
            [XmlAttribute("tag")]
            public String Tag
            {
                get { return tag; }
                set { tag = value; }
            }

            /// <summary>
            /// True whenever the control attribute was present, even if it is empty.
            /// </summary>
            [XmlIgnore]
            public bool IsControlElement
            {
                get { return controlClass != null; }
            }

            private List<XmlBinding> properties = new List<XmlBinding>();
            private List<Binding> bindings = new List<Binding>();
            private String controlClass;
            private String tag = String.Empty;
        }

        /// <summary>
        /// Chooses the widget type from a property type and its writability when a control element
        /// says "auto".
        /// </summary>
        public delegate System.Type EditorFactory(Type type, bool writeable);

        /// <summary>
        /// Called by CreateWidget with the new widget before it is bound, inserted or styled.
        /// </summary>
        public delegate void PostConstructionCallback(Widget widget, params object[] args);

        /// <summary>
        /// Maps a widget property (Target) to a source, which is either the token "_displayname_"
        /// or a member read from the bound property's value.
        /// </summary>
        public class Binding
        {
            public Binding()
            {
            }

            public Binding(string target, string source)
            {
                this.target = target;
                this.source = source;
            }

            [XmlAttribute("target")]
            public String Target
            {
                get { return target; }
                set { target = value; }
            }

            [XmlAttribute("source")]
            public String Source
            {
                get { return source; }
                set { source = value; }
            }

            private String target = String.Empty;
            private String source = String.Empty;
        }

        /// <summary>
        /// Data is typed Object, so the XmlInclude list names the layout and color types
        /// XmlSerializer can read inside a data element.
        /// </summary>
        [XmlInclude(typeof(CoreGraphics.Layout.LayoutFrame))]
        [XmlInclude(typeof(CoreGraphics.Layout.LayoutSize))]
        [XmlInclude(typeof(CoreGraphics.Layout.LayoutValue))]
        [XmlInclude(typeof(CoreGraphics.Layout.LayoutBox))]
        [XmlInclude(typeof(CoreGraphics.Layout.LayoutPosition))]
        [XmlInclude(typeof(CoreGraphics.Layout.LayoutRectangle))]
        [XmlInclude(typeof(CoreGraphics.XmlColor))]
        public class XmlBinding
        {
            public XmlBinding()
            {
            }

            public XmlBinding(string target, Object data)
            {
                this.target = target;
                this.data = data;
            }

            [XmlAttribute("target")]
            public String Target
            {
                get { return target; }
                set { target = value; }
            }

            [XmlElement("data", IsNullable = true)]
            public Object Data
            {
                get { return data; }
                set { data = value; }
            }

            /// <summary>
            /// These two targets are directives rather than widget properties, and ApplyStyle skips
            /// them.
            /// </summary>
            [XmlIgnore]
            public bool IsConstructorBinding
            {
                get { return target == "StyleSheet" || target == "Skin"; }
            }

            private String target = String.Empty;
            private Object data;
        }

        // public:

        [XmlElement("style")]
        public List<StyleElement> StyleElements
        {
            get { return elements; }
        }

        [XmlElement("emsize")]
        public double EmSize
        {
            // A missing or non-positive emsize falls back to 10.0; CreateWidget copies this value
            // onto every widget.
            get { return (emSize > 0.0) ? emSize : 10.0; }
            set { emSize = value; }
        }

        [XmlIgnore]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// tagsApplied records targets already set by later-declared styles, so earlier styles
        /// cannot overwrite them. A binding whose setter throws is skipped without reporting an
        /// error, and the remaining bindings are still applied.
        /// </summary>
        private void ApplyStyle(Tags tagsApplied, Object obj, StyleElement style)
        {
            try
            {
                bool valueChanged;
                foreach (XmlBinding binding in style.Properties)
                {
                    if (!(binding.IsConstructorBinding || tagsApplied.Contains(binding.Target)))
                    {
                        Object data = binding.Data;
                        // ICloneable values are cloned so widgets do not share one mutable
                        // instance held by the style. Value types are copied by assignment anyway,
                        // and any other reference type triggers a debugger break before it is
                        // assigned as is.
                        if (binding.Data is ICloneable)
                        {
                            data = ((ICloneable)binding.Data).Clone();
                        }
                        else if (binding.Data != null && binding.Data.GetType().IsValueType == false)
                        {
                            System.Diagnostics.Debugger.Break();
                        }

                        try
                        {
                            DataBinding.SetProperty(obj, binding.Target, data, out valueChanged);
                            // The target is recorded only after a successful set, so a failing set
                            // still lets an earlier-declared style try the same target.
                            tagsApplied.AddTags(binding.Target);
                        }
                        catch (Exception) { }
                    }
                }
            }

            catch (Exception) { }

        }

        /// <summary>
        /// Convenience form with no skin override and no post-construction callback.
        /// </summary>
        public Widget CreateWidget(Node parent, int insertIndex, Type editorType, Object datacontext, String propName, Type type, bool canWrite, String id, Editor.ChangeHandler changeHandler)
        {
            return this.CreateWidget(parent, insertIndex, editorType, datacontext, propName, type, canWrite, id, null, changeHandler, null, null);
        }

        /// <summary>
        /// Builds one widget of editorType, configures it, inserts it under parent and applies the
        /// non-control styles, in that order. The skin is resolved first because it is a
        /// constructor argument.
        /// </summary>
        public Widget CreateWidget(Node parent, int insertIndex, Type editorType, Object datacontext, String propName, Type type, bool canWrite, String id, String skinOverride, Editor.ChangeHandler changeHandler, PostConstructionCallback postConstructCallback, params Object[] callbackArgs)
        {
            String skin = String.IsNullOrEmpty(skinOverride) ? GetSkin(parent, editorType, id) : skinOverride;
            Widget widget = null;            

            // Constructors are tried in this order: (StyleSheet, skin), then (StyleSheet, skin,
            // property type), then parameterless. editorType must have one of them, because the
            // steps below use widget without a null check.
            ConstructorInfo eInfo = editorType.GetConstructor(new Type[] { typeof(StyleSheet), typeof(String) });
            if (eInfo != null) widget = (Widget)eInfo.Invoke(new Object[] { this, skin });

            if (eInfo == null)
            {
                eInfo = editorType.GetConstructor(new Type[] { typeof(StyleSheet), typeof(String), typeof(Type) });
                if (eInfo != null) widget = (Widget)eInfo.Invoke(new Object[] { this, skin, type });
            }

            if (eInfo == null)
            {
                eInfo = editorType.GetConstructor(new Type[] { });
                if (eInfo != null) widget = (Widget)eInfo.Invoke(new Object[] {});
            }

            // A property that cannot be written gets a read-protected widget.
            if (canWrite == false)
            {
                widget.ReadProtect = true;
            }

            widget.EmSize = this.EmSize;
            // The id is set before styling so that Id selectors in ApplyStyleSheet can see it.
            widget.Id = id;

            if (postConstructCallback != null)
            {
                postConstructCallback(widget, callbackArgs);
            }

            if (widget is Editor)
            {
                Editor editor = (Editor)widget;
                editor.Binding = propName;

                if (parent != null)
                {
                    // A nested editor inherits the parameter mask of its nearest containing
                    // Editor.
                    Editor parentEditor = (Editor)parent.GetContainerOfType(typeof(Editor));
                    if (parentEditor != null)
                    {
                        editor.ParameterMaskTags.TagString = parentEditor.ParameterMaskTags.TagString;
                    }
                }

                if (changeHandler != null)
                {
                    editor.Changed += changeHandler;
                }
            }

            if (parent != null)
            {
                // A negative index appends the widget after the existing children.
                insertIndex = (insertIndex < 0 && parent != null) ? parent.Children.Count : insertIndex;
                parent.Insert(insertIndex, widget, true);
            }

            // Animations and notifications stay off while styles and the data context are set, so
            // those assignments neither animate nor raise notifications; both are switched back on
            // only at the end.
            widget.DisableAnimations(true);
            widget.NotificationEnabled = false;
            // Styles are matched with parent as the widget's container and run before DataContext
            // is assigned.
            this.ApplyStyleSheet(parent, widget);

            if (widget is Editor)
            {
                Editor editor = (Editor)widget;
                editor.DataContext = datacontext;
            }

            widget.NotificationEnabled = true;
            widget.DisableAnimations(false);
            return widget;
        }

        /// <summary>
        /// Creates one widget per matching control element for a single property, scanning elements
        /// from last to first. Every created widget is passed the same insertIndex. Exceptions from
        /// one element are swallowed so the remaining elements still run. Here the Id selector is
        /// matched against propName, not against a widget id.
        /// </summary>
        public void CreateWidgets(List<Widget> widgetList, Node parent, int insertIndex,
            EditorFactory factory, Object datacontext, Type type, String propName, String idSuffix, String displayName, bool canWrite, Editor.ChangeHandler changeHandler, PostConstructionCallback postConstructCallback, params Object[] callbackArgs)
        {
            Tags tagsApplied = new Tags();

            insertIndex = (insertIndex < 0 && parent != null) ? parent.Children.Count : insertIndex;

            for (int i = elements.Count - 1; i >= 0; --i)
            {
                StyleElement style = elements[i];

                // The tag is claimed as soon as an element matches, even when ControlClass is
                // empty or creation later fails, so earlier elements with the same tag are then
                // ignored.
                if (style.IsControlElement && style.IsMatch(parent, type, propName) && !tagsApplied.Contains(style.Tag))
                {
                    tagsApplied.AddTags(style.Tag);

                    if (style.ControlClass != String.Empty)
                    {
                        try
                        {
                            // Example: tag "label" with propName "Width" and an empty idSuffix
                            // gives the id "label_Width".
                            String id = style.Tag + "_" + (idSuffix == String.Empty ? propName : idSuffix);
                            // Type.GetType is called with throwOnError true, so an unknown name
                            // throws, and the catch below swallows it.
                            Type editorType = (style.ControlClass == "auto") ? factory(type, canWrite) : Type.GetType(style.ControlClass, true);
                            Widget widget = CreateWidget(parent, insertIndex, editorType, datacontext, propName, type, canWrite, id, null, changeHandler, postConstructCallback, callbackArgs);
                            if (widget != null)
                            {
                                bool removeWidget = false;
                                foreach (Binding bind in style.Bindings)
                                {
                                    Object value = null;

                                    // The "_displayname_" source asks for the property's display
                                    // name; when that name is empty, the widget is removed again
                                    // and not returned.
                                    if (bind.Source == "_displayname_")
                                    {
                                        if (displayName == String.Empty)
                                        {
                                            removeWidget = true;
                                            break;
                                        }

                                        value = displayName;
                                    }
                                    else if (datacontext != null)
                                    {
                                        // Other sources are read in two steps: first the bound
                                        // property's current value from datacontext, then the
                                        // member named by Source on that value. A null result
                                        // leaves the widget property untouched.
                                        Object obj = DataBinding.GetProperty(datacontext, propName);
                                        value = DataBinding.GetProperty(obj, bind.Source);
                                    }

                                    if (value != null)
                                    {
                                        bool valueChanged;
                                        DataBinding.SetProperty(widget, bind.Target, value, out valueChanged);
                                    }
                                }

                                if (removeWidget)
                                {
                                    if (parent != null)
                                    {
                                        // CreateWidget has already inserted the widget, so it is
                                        // removed by id and left out of widgetList.
                                        parent.RemoveChildById(((Node)widget).Id);
                                    }
                                    continue;
                                }

                                if (widgetList != null)
                                {
                                    widgetList.Add(widget);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Resort runs once, after all widgets are inserted.
            if (parent != null)
            {
                parent.Resort();
            }
        }

        /// <summary>
        /// A null prop means the widget edits datacontext itself. The type then comes from
        /// datacontext, which must be non-null, propName and displayName are empty, and the value
        /// counts as writable. With an empty displayName, any control element binding
        /// "_displayname_" has its widget removed.
        /// </summary>
        public void CreateWidgets(List<Widget> widgetList, Node parent, int insertPosition,
            EditorFactory factory, Object datacontext, PropertyInfo prop, Editor.ChangeHandler changeHandler, PostConstructionCallback postConstructCallback, params Object[] callbackArgs)
        {
            Type type = (prop == null) ? datacontext.GetType() : prop.PropertyType;
            String propName = (prop == null) ? String.Empty : prop.Name;
            bool canWrite = (prop == null || prop.CanWrite);
            String displayName = (prop == null) ? propName : DisplayNameFromProperty(prop, false);

            this.CreateWidgets(widgetList, parent, insertPosition,
                factory, datacontext, type, propName, String.Empty, displayName, canWrite, changeHandler, postConstructCallback, callbackArgs);
        }

        /// <summary>
        /// Applies every matching non-control element from last to first with one shared Tags set.
        /// For each target property, the last-declared matching element that sets it without error
        /// wins.
        /// </summary>
        public void ApplyStyleSheet(Node parent, Widget widget)
        {
            widget.DisableAnimations(true);
            Tags tagsApplied = new Tags();

            for (int i = elements.Count - 1; i >= 0; --i)
            {
                StyleElement style = elements[i];

                if (!style.IsControlElement && style.IsMatch(parent, widget.GetType(), ((Node)widget).Id))
                {
                    ApplyStyle(tagsApplied, widget, style);
                }
            }

            widget.DisableAnimations(false);
        }

        /// <summary>
        /// Returns the skin of the last-declared element that both has a Skin binding and matches
        /// the control type and id; within one element the last Skin binding counts. Control and
        /// non-control elements are both considered, and an empty string comes back when none
        /// matches.
        /// </summary>
        public String GetSkin(Node parent, Type controlType, String id)
        {
            for (int i = elements.Count - 1; i >= 0; --i)
            {
                StyleElement style = elements[i];
                String skin = null;

                for (int j = style.Properties.Count - 1; j >= 0; --j)
                {
                    XmlBinding binding = style.Properties[j];

                    if (binding.IsConstructorBinding && binding.Target == "Skin")
                    {
                        skin = (String)binding.Data;
                        break;
                    }
                }

                if (skin != null)
                {

                    if (style.IsMatch(parent, controlType, id))
                    {
                        return skin;
                    }
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Removes parenthesized groups one at a time, leaving only top-level text. Example: "(A|B)
        /// ~&gt; C" becomes " ~&gt; C". It stops when no '(' remains or a group has no closing ')'.
        /// </summary>
        private String StripParentheticalBlocks(String pattern)
        {
            do
            {
                int startParenth = pattern.IndexOf('(');
                int endParenth = Element.PatternNode.FindClosingParenthesis(startParenth, pattern);
                if (startParenth < 0 || endParenth < 0)
                {
                    break;
                }
                pattern = pattern.Remove(startParenth, endParenth - startParenth + 1);
            }
            while (pattern != String.Empty);

            return pattern;
        }

        /// <summary>
        /// Wraps a pattern in parentheses when it has a top-level '|', so that adding an ancestor
        /// prefix keeps the alternation grouped. Example: "A|B" becomes "(A|B)", while "(A|B) ~&gt;
        /// C" is returned unchanged.
        /// </summary>
        private String ContainPattern(String pattern)
        {
            String strippedPattern = StripParentheticalBlocks(pattern);

            if (strippedPattern.Contains("|") == true)
            {
                return '(' + pattern + ')';
            }

            return pattern;
        }

        /// <summary>
        /// Joins an including selector with an included one, so the included selector matches only
        /// below the including one, at any depth. Example: "Panel" and "*Editor" give
        /// "Panel~&gt;*Editor". An empty first part returns the second unchanged, and an empty
        /// second part gives "Panel~&gt;*", which matches any widget with a Widget ancestor
        /// matching "Panel".
        /// </summary>
        private String ConcatenatePatterns(String pattern0, String pattern1)
        {
            pattern0 = ContainPattern(pattern0);
            pattern1 = ContainPattern(pattern1);

            if (pattern0 == String.Empty)
            {
                return pattern1;
            }
            else if (pattern1 == String.Empty)
            {
                return pattern0 + "~>*";
            }

            return pattern0 + "~>" + pattern1;
        }

        /// <summary>
        /// Rewrites every element of the included sheet so its selectors are scoped by the
        /// directive element at elementPosition, then inserts them right after that directive.
        /// Because they sit later in the list, included elements override those declared before the
        /// directive and are overridden by those after it.
        /// </summary>
        private void ExpandStyleSheetElements(int elementPosition, StyleSheet stylesheet)
        {
            StyleElement includedElement = elements[elementPosition];

            foreach (Element element in stylesheet.elements)
            {
                element.Class = ConcatenatePatterns(includedElement.Class, element.Class);
                element.Id = ConcatenatePatterns(includedElement.Id, element.Id);
                // Elements already marked by a nested include keep the deeper sheet's path.
                if (element.OriginalStyleSheetPath == String.Empty) element.OriginalStyleSheetPath = stylesheet.Path;
            }
            elements.InsertRange(elementPosition + 1, stylesheet.elements);
        }

        /// <summary>
        /// Expands include directives in place: an element whose first StyleSheet binding names a
        /// path loads that sheet and has its elements inserted after it. The included sheet already
        /// expanded its own includes during its Deserialize, so i skips past the inserted elements
        /// rather than scanning them again. Errors propagate to the caller of Deserialize.
        /// </summary>
        private void PostDeserialize()
        {
            for (int i = 0; i < elements.Count; ++i)
            {
                StyleElement element = elements[i];

                String includedSheetPath = null;
                foreach (XmlBinding binding in element.Properties)
                {
                    if (binding.Target == "StyleSheet")
                    {
                        includedSheetPath = (String)binding.Data;
                        break;
                    }
                }

                if (includedSheetPath != null)
                {
                    StyleSheet included;

                    try
                    {
                        Type relativeType = null;

                        // A path of the form "#resource > type,assembly" loads relative to the
                        // named type and must contain exactly one '>'. Type.GetType yields null
                        // for an unknown name, and a plain path also passes a null resource space.
                        if (includedSheetPath.StartsWith("#"))
                        {
                            String[] components = includedSheetPath.Split('>');
                            if( components.Length != 2)
                            {
                                throw new System.Exception( "Malformed resource path string. (" + includedSheetPath + ") It should be formatted as:  #resourcepath > typename,assemblyname" );
                            }
							includedSheetPath = components[0].Replace("#","").Trim();
                            relativeType = System.Type.GetType( components[1].Trim());
                        }
                        included = Deserialize(relativeType, includedSheetPath);
                        ExpandStyleSheetElements(i, included);
                        i += included.elements.Count;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Path stays empty for a sheet read from a stream; closeStream is passed through to
        /// SerializerCache.
        /// </summary>
        public static StyleSheet Deserialize(Stream stream, bool closeStream)
        {
            StyleSheet stylesheet = (StyleSheet)SerializerCache.Deserialize(stream, closeStream, typeof(StyleSheet));
            stylesheet.PostDeserialize();
            return stylesheet;
        }

        /// <summary>
        /// Path is stored before expansion, so that when another sheet includes this one,
        /// ExpandStyleSheetElements can record it on the included elements.
        /// </summary>
        public static StyleSheet Deserialize(object resourceSpace, string path)
        {
            StyleSheet stylesheet = (StyleSheet)SerializerCache.Deserialize(resourceSpace, path, typeof(StyleSheet));
            stylesheet.path = path;
            stylesheet.PostDeserialize();
            return stylesheet;
        }

        // static:

        private static String DisplayNameFromProperty(PropertyInfo propertyInfo, bool includeCategoryName)
        {
            // Uses the first DisplayAttribute found, inherited ones included, and resolves its
            // names through ResManager for the declaring type. Without the attribute, the result
            // is "_" plus the property name, for example "_Width".
            Object[] attributes = propertyInfo.GetCustomAttributes(typeof(DisplayAttribute), true);
            if (attributes.Length > 0)
            {
                DisplayAttribute da = (DisplayAttribute)attributes[0];

                String category = da.Category.ToString();
                String categoryDN = String.Empty;

                // The category is prefixed only when requested and when it is neither empty nor
                // "*"; the dot is added only when both parts are non-empty, giving
                // "Category.Name".
                if (includeCategoryName && category != String.Empty && category != "*")
                {
                    categoryDN = ResManager.GetDisplayString(propertyInfo.DeclaringType, category);
                }

                String displayName = ResManager.GetDisplayString(propertyInfo.DeclaringType, da.DisplayName);

                if (categoryDN != String.Empty && displayName != String.Empty)
                {
                    categoryDN += ".";
                }

                return (categoryDN + displayName);
            }
            return '_' + propertyInfo.Name;
        }

        /// <summary>
        /// Builds a display path along a binding chain: property levels are joined with '.', and
        /// index levels are appended as "[index]" without a dot. Example: Items, index 2 and Name,
        /// none with DisplayAttribute, give "_Items[2]._Name".
        /// </summary>
        public static String GetFullDisplayName(Object obj, String binding, bool includeCategoryName)
        {
            DataBinding.PropertyChain chain = new DataBinding.PropertyChain(obj, binding);

            String displayName = String.Empty;

            DataBinding.PropertyChain.PropertyLevel prevLevel = null;

            foreach (DataBinding.PropertyChain.PropertyLevel l in chain.Chain)
            {
                if (l.ItemClass == DataBinding.PropertyChain.PropertyLevel.PropertyClass.PROPERTY)
                {
                    if (displayName != String.Empty)
                    {
                        displayName += '.';
                    }

                    displayName += DisplayNameFromProperty(l.Info, includeCategoryName);
                }
                else
                {
                    String index = l.GetProperty(null).ToString();
                    displayName += "[" + index + "]";
                }
                prevLevel = l;
            }

            return displayName;
        }

        /// <summary>
        /// Names only the last level. If that level is an index, the level before it gives the name
        /// and IndexPropertyString adds the index part, so the chain then needs at least two
        /// levels.
        /// </summary>
        public static String GetDisplayName(Object obj, String binding)
        {
            DataBinding.PropertyChain chain = new DataBinding.PropertyChain(obj, binding);


            if (chain.LastItem.ItemClass != DataBinding.PropertyChain.PropertyLevel.PropertyClass.PROPERTY)
            {
                String dispName = StyleSheet.DisplayNameFromProperty(chain.Chain[chain.Chain.Count - 2].Info, false);
                return (dispName + DataBinding.IndexPropertyString(chain.LastPropertyType, chain.LastItem.ListIndex));
            }

            return StyleSheet.DisplayNameFromProperty(chain.LastItem.Info, false);
        }

        /// <summary>
        /// Maps each enum member to its display text, keyed by the boxed enum value. obj only
        /// supplies the enum type; a non-enum value throws NotSupportedException.
        /// </summary>
        public static Dictionary<Object, String> CreateEnumDisplayNameDictionary(Object obj)
        {
            Type objType = obj.GetType();

            if (objType.IsEnum == false)
            {
                throw new NotSupportedException("object must be an enum type");
            }

            Dictionary<Object, String> result = new Dictionary<Object, String>();

            foreach (FieldInfo fieldInfo in objType.GetFields())
            {
                // The enum's backing instance field value__ carries the special-name flag and is
                // skipped, leaving the named members.
                if (fieldInfo.IsSpecialName == false)
                {
                    Object value = fieldInfo.GetValue(obj);

                    DisplayAttribute[] attribs = (DisplayAttribute[])fieldInfo.GetCustomAttributes(typeof(DisplayAttribute), true);

                    if (attribs != null && attribs.Length > 0)
                    {
                        // Two members with the same numeric value produce equal keys, and
                        // Dictionary.Add throws on the second one.
                        result.Add(value, ResManager.GetDisplayString(value.GetType(), attribs[0].DisplayName));
                    }
                    else
                    {
                        // Members without DisplayAttribute use their declared name.
                        result.Add(value, fieldInfo.Name);
                    }
                }
            }

            return result;
        }

        // private:
        private double emSize;
        /// <summary>
        /// Order matters here: the matching methods scan from the end so later entries win, and
        /// PostDeserialize inserts included elements into this list.
        /// </summary>
        private List<StyleElement> elements = new List<StyleElement>();
        private String path = String.Empty;
        private SortedList<String, StyleSheet> stylesheets = new SortedList<String, StyleSheet>();
    }
}
