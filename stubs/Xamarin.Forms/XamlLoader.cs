// Stand-in for the Xamarin.Forms XAML runtime loader: builds the element tree of an embedded .xaml at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
	public static class Extensions
	{
		// Loads the embedded .xaml whose x:Class is callingType.FullName into view (used by InitializeComponent).
		public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
		{
			var xaml = XamlLoader.FindXaml(callingType) ?? throw new XamlParseException($"No embedded XAML found for {callingType.FullName}");
			XamlLoader.Load(view, xaml, callingType.Assembly);
			return view;
		}
		// Loads the given XAML text into view.
		public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
		{
			XamlLoader.Load(view, xaml, view.GetType().Assembly);
			return view;
		}
	}

	internal static class XamlLoader
	{
		public const string FormsNs = "http://xamarin.com/schemas/2014/forms";
		public const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
		public const string XNs2006 = "http://schemas.microsoft.com/winfx/2006/xaml";
		static readonly Dictionary<Assembly, Dictionary<string, string>> xamlByClass = new Dictionary<Assembly, Dictionary<string, string>>();

		/// <summary>
		/// Here the XAML is found by reading every embedded resource ending in .xaml and matching
		/// its x:Class text to the type's full name. The first resource seen per class wins, and
		/// the map is cached per assembly. Xamarin.Forms instead locates the resource through the
		/// assembly's XamlResourceId attributes.
		/// </summary>
		public static string FindXaml(Type type)
		{
			var asm = type.Assembly;
			Dictionary<string, string> map;
			lock (xamlByClass)
			{
				if (!xamlByClass.TryGetValue(asm, out map))
				{
					map = new Dictionary<string, string>();
					foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
					{
						using (var s = asm.GetManifestResourceStream(name))
						using (var r = new StreamReader(s))
						{
							var text = r.ReadToEnd();
							var m = System.Text.RegularExpressions.Regex.Match(text, "x:Class\\s*=\\s*\"([^\"]+)\"");
							if (m.Success && !map.ContainsKey(m.Groups[1].Value)) map[m.Groups[1].Value] = text;
						}
					}
					xamlByClass[asm] = map;
				}
			}
			return map.TryGetValue(type.FullName, out var x) ? x : null;
		}

		public static void Load(object root, string xaml, Assembly asm)
		{
			var doc = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
			var ctx = new Ctx { Root = root, Assembly = asm };
			ctx.Scopes.Add(new Dictionary<string, object>());
			if (root is Element re) Internals.NameScope.SetNameScope(re, new Internals.NameScope(ctx.Scopes[0]));
			var b = new Builder(ctx);
			b.Fill(root, doc.Root, new List<object>());
			b.RunDeferred();
		}
	}

	// What one load shares: the root (code-behind), name scopes, deferred forward references.
	internal sealed class Ctx
	{
		public object Root;
		public Assembly Assembly;
		public List<Dictionary<string, object>> Scopes = new List<Dictionary<string, object>>();
		public List<Action> Deferred = new List<Action>();
		public bool Deferring = true;
		public Ctx Child() => new Ctx { Root = Root, Assembly = Assembly, Scopes = new List<Dictionary<string, object>>(Scopes) };
		public object FindName(string name)
		{
			for (int i = Scopes.Count - 1; i >= 0; i--) if (Scopes[i].TryGetValue(name, out var o)) return o;
			return null;
		}
	}

	sealed class ForwardReference : Exception { public ForwardReference(string n) : base("x:Reference " + n) { } }

	internal sealed class Builder
	{
		readonly Ctx ctx;
		public Builder(Ctx ctx) { this.ctx = ctx; }

		public void RunDeferred()
		{
			ctx.Deferring = false;
			foreach (var a in ctx.Deferred.ToList()) a();
			ctx.Deferred.Clear();
		}

		static IXmlLineInfo Li(XObject x) => x;
		static XamlParseException Err(string msg, XObject at, Exception inner = null) => new XamlParseException(msg, Li(at), inner);

		// ---- type resolution
		static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
		static readonly HashSet<Assembly> loadedRefs = new HashSet<Assembly>();

		void EnsureReferences()
		{
			lock (loadedRefs)
			{
				if (!loadedRefs.Add(ctx.Assembly)) return;
				foreach (var an in ctx.Assembly.GetReferencedAssemblies()) { try { Assembly.Load(an); } catch { } }
			}
		}

		public Type ResolveType(string ns, string name, XObject at, bool throwIfMissing = true, bool markup = false)
		{
			EnsureReferences();
			string key = ns + "|" + name + (markup ? "|m" : "");
			lock (typeCache) if (typeCache.TryGetValue(key, out var cached)) return cached;
			Type t = null;
			if (ns == XamlLoader.XNs || ns == XamlLoader.XNs2006)
			{
				switch (name)
				{
					case "String": t = typeof(string); break;
					case "Object": t = typeof(object); break;
					case "Boolean": t = typeof(bool); break;
					case "Byte": t = typeof(byte); break;
					case "Int16": t = typeof(short); break;
					case "Int32": t = typeof(int); break;
					case "Int64": t = typeof(long); break;
					case "Single": t = typeof(float); break;
					case "Double": t = typeof(double); break;
					case "Decimal": t = typeof(decimal); break;
					case "Char": t = typeof(char); break;
					case "TimeSpan": t = typeof(TimeSpan); break;
					case "DateTime": t = typeof(DateTime); break;
					case "Uri": t = typeof(Uri); break;
					case "Array": t = typeof(ArrayExtension); break;
					case "Static": t = typeof(StaticExtension); break;
					case "Reference": t = typeof(ReferenceExtension); break;
					case "Type": t = typeof(TypeExtension); break;
					case "Null": t = typeof(NullExtension); break;
				}
			}
			else
			{
				var namespaces = new List<string>();
				if (ns == XamlLoader.FormsNs) { namespaces.Add("Xamarin.Forms"); namespaces.Add("Xamarin.Forms.Xaml"); }
				else if (ns.StartsWith("clr-namespace:")) namespaces.Add(ns.Substring("clr-namespace:".Length).Split(';')[0].Trim());
				else if (ns.StartsWith("using:")) namespaces.Add(ns.Substring("using:".Length).Trim());
				var asms = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
				asms.Remove(ctx.Assembly); asms.Insert(0, ctx.Assembly);
				var cands = markup ? new[] { name + "Extension", name } : new[] { name, name + "Extension" };
				foreach (var cand in cands)
				{
					foreach (var n in namespaces)
					{
						foreach (var a in asms)
						{
							t = a.GetType(n + "." + cand);
							if (t == null && cand.Contains("`") == false)
							{
								t = a.GetType(n + "." + cand + "`1");
							}
							if (t != null) break;
						}
						if (t != null) break;
					}
					if (t != null) break;
				}
			}
			if (t == null && throwIfMissing) throw Err($"Type {name} not found in xmlns {ns}", at);
			if (t != null) lock (typeCache) typeCache[key] = t;
			return t;
		}

		public Type ResolveTypeName(string qualified, XElement scope)
		{
			string prefix = "", name = qualified.Trim();
			int c = name.IndexOf(':');
			if (c >= 0) { prefix = name.Substring(0, c); name = name.Substring(c + 1); }
			var ns = prefix.Length == 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(prefix);
			if (ns == null) throw Err($"Undeclared xmlns prefix '{prefix}'", scope);
			return ResolveType(ns.NamespaceName, name, scope);
		}

		// ---- element creation
		public object Create(XElement el, List<object> ancestors)
		{
			var ns = el.Name.NamespaceName;
			var local = el.Name.LocalName;
			var type = ResolveType(ns, local, el);
			var targs = el.Attribute(XName.Get("TypeArguments", XamlLoader.XNs)) ?? el.Attribute(XName.Get("TypeArguments", XamlLoader.XNs2006));
			if (targs != null && type.IsGenericTypeDefinition)
				type = type.MakeGenericType(targs.Value.Split(',').Select(s => ResolveTypeName(s, el)).ToArray());
			if (type == typeof(DataTemplate)) return MakeTemplate(el, ancestors);

			// values written as text: <x:Int16>5</x:Int16>, <x:String>a</x:String>, <Color>Red</Color>
			if ((type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsValueType || type == typeof(decimal)) && !el.HasElements)
				return XamlConvert.FromString(el.Value, type);

			object inst;
			var argsEl = el.Elements().FirstOrDefault(e => e.Name.LocalName == "Arguments" && (e.Name.NamespaceName == XamlLoader.XNs || e.Name.NamespaceName == XamlLoader.XNs2006));
			if (argsEl != null)
			{
				var args = argsEl.Elements().Select(e => Build(e, ancestors)).ToArray();
				var ctor = type.GetConstructors().FirstOrDefault(ci => ci.GetParameters().Length == args.Length) ?? throw Err($"No constructor of {type.Name} takes {args.Length} arguments", el);
				inst = ctor.Invoke(ctor.GetParameters().Select((p, i) => TypeConversion.ConvertTo(args[i], p.ParameterType)).ToArray());
			}
			else if (type.GetConstructor(Type.EmptyTypes) != null || type.IsValueType) inst = Activator.CreateInstance(type);
			else
			{
				var tt = el.Attribute("TargetType");
				var ctor = type.GetConstructor(new[] { typeof(Type) });
				if (ctor != null && tt != null) inst = ctor.Invoke(new object[] { ResolveTypeName(tt.Value, el) });
				else throw Err($"Cannot create {type.FullName}: no parameterless constructor", el);
			}
			return inst;
		}

		// Builds an element and returns its value (a markup extension's value when it is one).
		public object Build(XElement el, List<object> ancestors)
		{
			var inst = Create(el, ancestors);
			if (inst == null || inst is ElementTemplate || !(inst.GetType().IsClass) || inst is string) return inst;
			Fill(inst, el, ancestors);
			if (inst is IMarkupExtension me) return me.ProvideValue(Services(null, null, ancestors, el));
			return inst;
		}

		object MakeTemplate(XElement el, List<object> ancestors)
		{
			var content = el.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains("."));
			if (content == null) return new DataTemplate();
			var snapshot = new List<object>(ancestors);
			return new DataTemplate(() =>
			{
				var c = ctx.Child();
				var scope = new Dictionary<string, object>();
				c.Scopes.Add(scope);
				var b = new Builder(c);
				var o = b.Create(content, snapshot);
				if (o is Element e) Internals.NameScope.SetNameScope(e, new Internals.NameScope(scope));
				if (o != null && o.GetType().IsClass && !(o is string)) b.Fill(o, content, snapshot);
				b.RunDeferred();
				return o;
			});
		}

		// ---- filling an instance from attributes and children
		public void Fill(object inst, XElement el, List<object> ancestors)
		{
			var type = inst.GetType();
			var name = el.Attribute(XName.Get("Name", XamlLoader.XNs)) ?? el.Attribute(XName.Get("Name", XamlLoader.XNs2006));
			if (name != null)
			{
				ctx.Scopes[ctx.Scopes.Count - 1][name.Value] = inst;
				if (inst is Element ne && ne.StyleId == null) ne.StyleId = name.Value;
			}
			var attrs = el.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
			// Setter/Trigger: Property before Value
			attrs = attrs.OrderBy(a => a.Name.LocalName == "Property" || a.Name.LocalName == "TargetType" ? 0 : 1).ToList();
			var inner = new List<object>(ancestors) { inst };
			foreach (var a in attrs)
			{
				var ns = a.Name.NamespaceName;
				if (ns == XamlLoader.XNs || ns == XamlLoader.XNs2006) continue;
				if (ns.Length > 0 && ns != XamlLoader.FormsNs && !ns.StartsWith("clr-namespace:") && !ns.StartsWith("using:")) continue; // d:, mc:
				if (inst is Style && a.Name.LocalName == "TargetType") continue;
				if (inst is TriggerBase && a.Name.LocalName == "TargetType") continue;
				var ln = a.Name.LocalName;
				if (ln.Contains('.') || ns.Length > 0)
				{
					string ownerName = ln.Contains('.') ? ln.Substring(0, ln.LastIndexOf('.')) : null;
					string prop = ln.Substring(ln.LastIndexOf('.') + 1);
					var owner = ownerName == null ? type : ResolveType(ns.Length > 0 ? ns : el.GetDefaultNamespace().NamespaceName, ownerName, a);
					SetAttached(inst, owner, prop, a.Value, a, inner, el);
				}
				else SetMember(inst, ln, a.Value, a, inner, el);
			}

			var text = string.Concat(el.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
			foreach (var child in el.Elements())
			{
				var cns = child.Name.NamespaceName;
				if ((cns == XamlLoader.XNs || cns == XamlLoader.XNs2006) && child.Name.LocalName == "Arguments") continue;
				if (cns.Length > 0 && cns != XamlLoader.FormsNs && cns != XamlLoader.XNs && cns != XamlLoader.XNs2006 && !cns.StartsWith("clr-namespace:") && !cns.StartsWith("using:")) continue;
				var cl = child.Name.LocalName;
				if (cl.Contains('.'))
				{
					var ownerName = cl.Substring(0, cl.LastIndexOf('.'));
					var prop = cl.Substring(cl.LastIndexOf('.') + 1);
					var owner = ResolveType(cns, ownerName, child);
					if (owner.IsAssignableFrom(type)) SetPropertyElement(inst, prop, child.Elements().ToList(), child, inner, child);
					else
					{
						var vals = child.Elements().Select(e => Build(e, inner)).ToList();
						SetAttachedValue(inst, owner, prop, vals.FirstOrDefault(), child, inner);
					}
					continue;
				}
				AddContent(inst, child, inner);
			}
			if (text.Length > 0 && !el.HasElements)
			{
				var cp = ContentPropertyName(type);
				if (cp != null) SetMember(inst, cp, text, el, inner, el);
				else if (inst is IList il) il.Add(text);
			}
		}

		static string ContentPropertyName(Type t)
		{
			for (; t != null; t = t.BaseType)
			{
				var a = t.GetCustomAttributes(typeof(ContentPropertyAttribute), false).FirstOrDefault() as ContentPropertyAttribute;
				if (a != null) return a.Name;
			}
			return null;
		}

		void AddContent(object inst, XElement child, List<object> inner)
		{
			var type = inst.GetType();
			if (inst is ResourceDictionary rd) { AddResource(rd, child, inner); return; }
			var cp = ContentPropertyName(type);
			if (cp != null) { SetPropertyElement(inst, cp, new List<XElement> { child }, null, inner, child); return; }
			var value = Build(child, inner);
			if (!AddToCollection(inst, value)) throw Err($"Can not set the content of {type.Name} as it doesn't have a ContentPropertyAttribute", child);
		}

		void AddResource(ResourceDictionary rd, XElement child, List<object> inner)
		{
			var key = child.Attribute(XName.Get("Key", XamlLoader.XNs)) ?? child.Attribute(XName.Get("Key", XamlLoader.XNs2006));
			var value = Build(child, inner);
			if (key != null) rd[key.Value] = value;
			else if (value is Style st) rd.Add(st);
			else if (value is ResourceDictionary md) rd.MergedDictionaries.Add(md);
			else throw Err("Resources in ResourceDictionary require a x:Key attribute", child);
		}

		static bool AddToCollection(object coll, object value)
		{
			if (coll == null) return false;
			var add = coll.GetType().GetMethods().Where(m => m.Name == "Add" && m.GetParameters().Length == 1).ToList();
			foreach (var m in add.OrderBy(m => m.GetParameters()[0].ParameterType == typeof(object) ? 1 : 0))
			{
				var pt = m.GetParameters()[0].ParameterType;
				if (value == null || pt.IsInstanceOfType(value)) { m.Invoke(coll, new[] { value }); return true; }
			}
			foreach (var m in add)
			{
				var pt = m.GetParameters()[0].ParameterType;
				var conv = Implicit(value, pt);
				if (conv != null) { m.Invoke(coll, new[] { conv }); return true; }
			}
			if (coll is IList l) { l.Add(value); return true; }
			return false;
		}

		static object Implicit(object value, Type to)
		{
			if (value == null) return null;
			var op = to.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(m => m.Name == "op_Implicit" && to.IsAssignableFrom(m.ReturnType) && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
			if (op != null) return op.Invoke(null, new[] { value });
			if (value is string s && to != typeof(object)) { try { return XamlConvert.FromString(s, to); } catch { } }
			return null;
		}

		// <Owner.Prop> children (or content children wrapped the same way)
		void SetPropertyElement(object inst, string prop, List<XElement> children, XElement holder, List<object> inner, XElement at)
		{
			var type = inst.GetType();
			var bp = FindBindable(type, prop);
			var pi = FindProperty(type, prop);
			var propType = bp?.ReturnType ?? pi?.PropertyType ?? throw Err($"No property, BindableProperty, or event found for \"{prop}\" on {type.Name}", at);
			object current = bp != null ? ((BindableObject)inst).GetValue(bp) : (pi.CanRead ? pi.GetValue(inst) : null);
			bool isColl = current != null && !(current is string) && (current is IEnumerable) && !(current is ResourceDictionary) && current.GetType().GetMethods().Any(m => m.Name == "Add" && m.GetParameters().Length == 1);
			if (current is ResourceDictionary crd)
			{
				if (children.Count == 1 && ResolveType(children[0].Name.NamespaceName, children[0].Name.LocalName, children[0]) == typeof(ResourceDictionary) && children[0].Attribute(XName.Get("Key", XamlLoader.XNs)) == null)
				{
					var nrd = new ResourceDictionary();
					var fillInner = new List<object>(inner) { nrd };
					SetValue(inst, bp, pi, nrd, at);
					Fill(nrd, children[0], new List<object>(inner));
					return;
				}
				foreach (var c in children) AddResource(crd, c, inner);
				return;
			}
			if (isColl)
			{
				if (children.Count == 1)
				{
					var v1 = Build(children[0], inner);
					if (v1 != null && propType.IsInstanceOfType(v1) && !(v1 is View && !(typeof(View).IsAssignableFrom(propType)))) { SetValue(inst, bp, pi, v1, at); return; }
					if (!AddToCollection(current, v1)) throw Err($"Cannot add {v1?.GetType().Name} to {prop}", children[0]);
					return;
				}
				foreach (var c in children) { var v = Build(c, inner); if (!AddToCollection(current, v)) throw Err($"Cannot add {v?.GetType().Name} to {prop}", c); }
				return;
			}
			if (children.Count == 0)
			{
				var t = holder?.Value.Trim() ?? "";
				if (t.Length > 0) SetMember(inst, prop, t, at, inner, holder);
				return;
			}
			var value = Build(children[0], inner);
			SetValue(inst, bp, pi, value, at);
		}

		// ---- members
		internal static BindableProperty FindBindable(Type t, string name)
		{
			for (; t != null; t = t.BaseType)
			{
				var f = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
				if (f != null && f.GetValue(null) is BindableProperty bp) return bp;
			}
			return null;
		}
		static PropertyInfo FindProperty(Type t, string name)
		{
			for (; t != null; t = t.BaseType)
			{
				var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (p != null) return p;
			}
			return null;
		}

		void SetMember(object inst, string name, string raw, XObject at, List<object> inner, XElement scope)
		{
			var type = inst.GetType();
			var ev = type.GetEvent(name, BindingFlags.Public | BindingFlags.Instance);
			if (ev != null && !raw.StartsWith("{")) { WireEvent(inst, ev, raw, at); return; }

			BindableProperty bp = null; PropertyInfo pi = null;
			if (inst is Setter || inst is Trigger)
			{
				if (name == "Property") { var target = TargetTypeOf(inner); var p = ResolveBindableName(raw, target, scope, at); type.GetProperty("Property").SetValue(inst, p); return; }
				if (name == "Value")
				{
					var p = (BindableProperty)type.GetProperty("Property").GetValue(inst);
					object v = raw.StartsWith("{") && !raw.StartsWith("{}") ? Markup(raw, inst, null, inner, scope, at) : raw;
					if (v is string s && p != null) v = ConvertFor(s, p.ReturnType, null, at, scope);
					type.GetProperty("Value").SetValue(inst, v);
					return;
				}
			}
			bp = FindBindable(type, name);
			pi = FindProperty(type, name);
			if (bp == null && pi == null)
			{
				if (ev != null) { WireEvent(inst, ev, raw, at); return; }
				throw Err($"No property, BindableProperty, or event found for \"{name}\" on {type.Name}", at);
			}
			if (raw.StartsWith("{") && !raw.StartsWith("{}"))
			{
				Assign(() =>
				{
					var v = Markup(raw, inst, (object)bp ?? pi, inner, scope, at);
					SetValue(inst, bp, pi, v, at, scope);
				});
				return;
			}
			if (raw.StartsWith("{}")) raw = raw.Substring(2);
			var conv = pi?.GetCustomAttribute<TypeConverterAttribute>();
			SetValue(inst, bp, pi, ConvertFor(raw, bp?.ReturnType ?? pi.PropertyType, conv, at, scope), at, scope);
		}

		// Runs an assignment now, or after the tree is built when it names something defined later (x:Reference).
		void Assign(Action a)
		{
			try { a(); }
			catch (Exception e) when (ctx.Deferring && IsForward(e)) { ctx.Deferred.Add(a); }
		}
		static bool IsForward(Exception e) { for (; e != null; e = e.InnerException) if (e is ForwardReference) return true; return false; }

		Type TargetTypeOf(List<object> inner)
		{
			for (int i = inner.Count - 1; i >= 0; i--)
			{
				if (inner[i] is Style s) return s.TargetType;
				if (inner[i] is TriggerBase t && t.TargetType != typeof(BindableObject)) return t.TargetType;
			}
			return typeof(VisualElement);
		}

		BindableProperty ResolveBindableName(string raw, Type target, XElement scope, XObject at)
		{
			raw = raw.Trim();
			if (raw.Contains('.'))
			{
				var ownerName = raw.Substring(0, raw.LastIndexOf('.'));
				var owner = ResolveTypeName(ownerName, scope);
				return FindBindable(owner, raw.Substring(raw.LastIndexOf('.') + 1)) ?? throw Err($"No BindableProperty {raw}", at);
			}
			return FindBindable(target, raw) ?? throw Err($"No property, bindable property, or event found for '{raw}' on {target.Name}", at);
		}

		object ConvertFor(string raw, Type t, TypeConverterAttribute conv, XObject at, XElement scope)
		{
			try
			{
				if (conv != null)
				{
					var ct = Type.GetType(conv.ConverterTypeName);
					if (ct != null && Activator.CreateInstance(ct) is TypeConverter tc) return tc.ConvertFromInvariantString(raw);
				}
				if (t == typeof(Type)) return ResolveTypeName(raw, scope);
				if (t == typeof(BindableProperty)) return null;
				return XamlConvert.FromString(raw, t);
			}
			catch (XamlParseException) { throw; }
			catch (Exception e) { throw Err($"Cannot convert \"{raw}\" into {t}", at, e); }
		}

		void SetValue(object inst, BindableProperty bp, PropertyInfo pi, object value, XObject at, XElement scope = null)
		{
			try
			{
				if (value is BindingBase bb && bp != null && !(typeof(BindingBase).IsAssignableFrom(bp.ReturnType)) && inst is BindableObject bo && !(pi != null && typeof(BindingBase).IsAssignableFrom(pi.PropertyType)))
				{ bo.SetBinding(bp, bb); return; }
				if (value is Internals.DynamicResource dr && bp != null && inst is Element de) { de.SetDynamicResource(bp, dr.Key); return; }
				if (value is Internals.DynamicResource dr2 && inst is Setter) { ((Setter)inst).Value = dr2; return; }
				if (bp != null && inst is BindableObject b2)
				{
					b2.SetValue(bp, value is string s && bp.ReturnType != typeof(string) && bp.ReturnType != typeof(object) ? ConvertFor(s, bp.ReturnType, pi?.GetCustomAttribute<TypeConverterAttribute>(), at, scope ?? (at as XElement) ?? at.Parent) : Coerce(value, bp.ReturnType));
					return;
				}
				if (pi == null) throw Err("No property to set", at);
				if (!pi.CanWrite)
				{
					var cur = pi.GetValue(inst);
					if (cur != null && value is IEnumerable src && !(value is string)) { foreach (var v in src) AddToCollection(cur, v); return; }
					throw Err($"Property {pi.Name} is read-only", at);
				}
				if (value is string s2 && pi.PropertyType != typeof(string) && pi.PropertyType != typeof(object)) value = ConvertFor(s2, pi.PropertyType, pi.GetCustomAttribute<TypeConverterAttribute>(), at, scope ?? (at as XElement) ?? at.Parent);
				pi.SetValue(inst, Coerce(value, pi.PropertyType));
			}
			catch (XamlParseException) { throw; }
			catch (ForwardReference) { throw; }
			catch (Exception e) { throw Err($"Cannot assign {(bp?.PropertyName ?? pi?.Name)} on {inst.GetType().Name}: {e.Message}", at, e); }
		}

		static object Coerce(object value, Type t)
		{
			if (value == null || t.IsInstanceOfType(value)) return value;
			return Implicit(value, t) ?? TypeConversion.ConvertTo(value, t);
		}

		void SetAttached(object inst, Type owner, string prop, string raw, XObject at, List<object> inner, XElement scope)
		{
			var bp = FindBindable(owner, prop);
			var setter = owner.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static);
			if (bp == null && setter == null)
			{
				if (owner.IsInstanceOfType(inst)) { SetMember(inst, prop, raw, at, inner, scope); return; }
				throw Err($"No property, BindableProperty, or event found for \"{owner.Name}.{prop}\"", at);
			}
			Assign(() =>
			{
				object v = raw.StartsWith("{") && !raw.StartsWith("{}") ? Markup(raw, inst, (object)bp ?? setter, inner, scope, at) : null;
				Type vt = bp?.ReturnType ?? setter.GetParameters()[1].ParameterType;
				if (v == null && !(raw.StartsWith("{") && !raw.StartsWith("{}"))) v = ConvertFor(raw, vt, null, at, scope);
				SetAttachedValue(inst, owner, prop, v, at, inner);
			});
		}

		void SetAttachedValue(object inst, Type owner, string prop, object v, XObject at, List<object> inner)
		{
			var bp = FindBindable(owner, prop);
			if (bp != null && inst is BindableObject bo)
			{
				if (v is BindingBase bb) bo.SetBinding(bp, bb);
				else if (v is Internals.DynamicResource dr && bo is Element e) e.SetDynamicResource(bp, dr.Key);
				else bo.SetValue(bp, Coerce(v, bp.ReturnType));
				return;
			}
			var setter = owner.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static) ?? throw Err($"No attached property {owner.Name}.{prop}", at);
			setter.Invoke(null, new[] { inst, Coerce(v, setter.GetParameters()[1].ParameterType) });
		}

		void WireEvent(object inst, EventInfo ev, string handlerName, XObject at)
		{
			var root = ctx.Root;
			MethodInfo m = null;
			for (var t = root.GetType(); t != null && m == null; t = t.BaseType)
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == handlerName && x.GetParameters().Length == 2);
			if (m == null) throw Err($"No method {handlerName} with correct signature found on type {root.GetType()}", at);
			Delegate d;
			try { d = m.IsStatic ? Delegate.CreateDelegate(ev.EventHandlerType, m) : Delegate.CreateDelegate(ev.EventHandlerType, root, m); }
			catch (ArgumentException e) { throw Err($"Method {handlerName} does not match the signature of event {ev.Name}", at, e); }
			ev.AddEventHandler(inst, d);
		}

		// ---- markup extensions: {Type positional, Name=Value, Name={Nested}}
		object Markup(string text, object target, object targetProperty, List<object> inner, XElement scope, XObject at)
		{
			int pos = 0;
			return ParseMarkup(text.Trim(), ref pos, target, targetProperty, inner, scope, at);
		}

		object ParseMarkup(string s, ref int pos, object target, object targetProperty, List<object> inner, XElement scope, XObject at)
		{
			if (s[pos] != '{') throw Err("Markup extension expected: " + s, at);
			pos++;
			int start = pos;
			while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '}' && s[pos] != ',') pos++;
			var typeName = s.Substring(start, pos - start);
			Type t;
			{
				string prefix = "", n = typeName;
				int c = n.IndexOf(':');
				if (c >= 0) { prefix = n.Substring(0, c); n = n.Substring(c + 1); }
				var ns = prefix.Length == 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(prefix);
				if (ns == null) throw Err($"Undeclared xmlns prefix '{prefix}'", at);
				t = ResolveType(ns.NamespaceName, n, at, true, true);
			}
			var ext = Activator.CreateInstance(t);
			bool first = true;
			while (pos < s.Length)
			{
				while (pos < s.Length && (char.IsWhiteSpace(s[pos]) || s[pos] == ',')) pos++;
				if (pos >= s.Length) throw Err("Unterminated markup extension: " + s, at);
				if (s[pos] == '}') { pos++; break; }
				// name=value or positional value
				int save = pos;
				string name = null;
				int eq = -1;
				for (int i = pos; i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != '{' && s[i] != '\''; i++) if (s[i] == '=') { eq = i; break; }
				if (eq > 0) { name = s.Substring(pos, eq - pos).Trim(); pos = eq + 1; while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++; }
				object value;
				if (pos < s.Length && s[pos] == '{') value = ParseMarkup(s, ref pos, target, targetProperty, inner, scope, at);
				else
				{
					var sb = new System.Text.StringBuilder();
					if (s[pos] == '\'' || s[pos] == '"')
					{
						char q = s[pos++];
						while (pos < s.Length && s[pos] != q) { if (s[pos] == '\\' && pos + 1 < s.Length) pos++; sb.Append(s[pos++]); }
						pos++;
					}
					else
					{
						int depth = 0;
						while (pos < s.Length && (depth > 0 || (s[pos] != ',' && s[pos] != '}')))
						{
							if (s[pos] == '\\' && pos + 1 < s.Length) { pos++; sb.Append(s[pos++]); continue; }
							if (s[pos] == '{') depth++;
							if (s[pos] == '}') depth--;
							sb.Append(s[pos++]);
						}
					}
					value = sb.ToString().Trim();
					if (((string)value).StartsWith("{}")) value = ((string)value).Substring(2);
				}
				if (name == null)
				{
					if (!first && ContentPropertyName(t) == null) throw Err("Positional argument not supported: " + s, at);
					name = ContentPropertyName(t) ?? throw Err($"{t.Name} takes no positional argument", at);
				}
				first = false;
				SetExtensionMember(ext, name, value, scope, at);
			}
			var sp = Services(target, targetProperty, inner, at);
			if (ext is ReferenceExtension re)
			{
				var found = ctx.FindName(re.Name);
				if (found == null) { if (ctx.Deferring) throw new ForwardReference(re.Name); throw Err($"Can not find the object referenced by `{re.Name}`", at); }
				return found;
			}
			if (ext is IMarkupExtension me) return me.ProvideValue(sp);
			throw Err($"{t.Name} is not a markup extension", at);
		}

		void SetExtensionMember(object ext, string name, object value, XElement scope, XObject at)
		{
			var t = ext.GetType();
			var pi = FindProperty(t, name) ?? throw Err($"No property {name} on {t.Name}", at);
			if (value is string s)
			{
				var pt = pi.PropertyType;
				if (pt == typeof(Type)) { pi.SetValue(ext, ResolveTypeName(s, scope)); return; }
				if (pt == typeof(object) || pt == typeof(string)) { pi.SetValue(ext, s); return; }
				if (pt == typeof(IList<string>)) { pi.SetValue(ext, s.Split(',').Select(x => x.Trim()).ToList()); return; }
				pi.SetValue(ext, ConvertFor(s, pt, pi.GetCustomAttribute<TypeConverterAttribute>(), at, scope));
				return;
			}
			pi.SetValue(ext, Coerce(value, pi.PropertyType));
		}

		IServiceProvider Services(object target, object targetProperty, List<object> inner, XObject at) => new XamlServices(this, target, targetProperty, inner, at);

		sealed class XamlServices : IServiceProvider, IProvideValueTarget, IRootObjectProvider, IXamlTypeResolver, IReferenceProvider, IXmlLineInfoProvider
		{
			readonly Builder b; readonly List<object> inner; readonly XObject at;
			public XamlServices(Builder b, object target, object prop, List<object> inner, XObject at) { this.b = b; TargetObject = target; TargetProperty = prop; this.inner = inner; this.at = at; }
			public object TargetObject { get; }
			public object TargetProperty { get; }
			public object RootObject => b.ctx.Root;
			public IXmlLineInfo XmlLineInfo => at;
			public object GetService(Type serviceType)
			{
				if (serviceType == typeof(ResourceLookup)) return new Lookup(inner);
				return serviceType.IsInstanceOfType(this) ? this : null;
			}
			public Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null) => b.ResolveTypeName(qualifiedTypeName, at as XElement ?? at.Parent);
			public bool TryResolve(string qualifiedTypeName, out Type type) { try { type = Resolve(qualifiedTypeName); return true; } catch { type = null; return false; } }
			public object FindByName(string name) => b.ctx.FindName(name);
		}

		sealed class Lookup : ResourceLookup
		{
			readonly List<object> chain;
			public Lookup(List<object> chain) { this.chain = chain; }
			public override bool TryFind(string key, out object value)
			{
				for (int i = chain.Count - 1; i >= 0; i--)
				{
					var rd = chain[i] as ResourceDictionary ?? (chain[i] as VisualElement)?.ResourcesIfAny ?? (chain[i] as Application)?.ResourcesIfAny;
					if (rd != null && rd.TryGetValue(key, out value)) return true;
					if (chain[i] is Element e && i == 0 && e.Parent != null && e.Parent.TryFindResource(key, out value)) return true;
				}
				value = null;
				return false;
			}
		}
	}

	// String → value conversions used by XAML attributes and bindings.
	internal static class XamlConvert
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		static double D(string s) => s.Trim() == "AutoSize" ? -1 : double.Parse(s.Trim(), NumberStyles.Float, Inv);
		static double[] Ds(string s) => s.Split(',').Select(D).ToArray();

		public static object FromString(string s, Type t)
		{
			var u = Nullable.GetUnderlyingType(t) ?? t;
			if (u == typeof(string) || u == typeof(object)) return s;
			if (s == null) return null;
			var v = s.Trim();
			if (u.IsEnum)
			{
				if (Enum.TryParse(u, v.Replace('|', ','), true, out var e)) return e;
				throw new FormatException($"{v} is not a {u.Name}");
			}
			if (u == typeof(bool)) return bool.Parse(v);
			if (u == typeof(double))
			{
				if (double.TryParse(v, NumberStyles.Float, Inv, out var d)) return d;
				// Here a named size such as Large is always measured as for a Label.
				// Xamarin.Forms' font size converter measures it for the type of element whose
				// property is being set.
				if (Enum.TryParse<NamedSize>(v, true, out var ns)) return Device.GetNamedSize(ns, typeof(Label));
				throw new FormatException($"{v} is not a number");
			}
			if (u == typeof(float)) return float.Parse(v, Inv);
			if (u == typeof(decimal)) return decimal.Parse(v, Inv);
			if (u.IsPrimitive) return Convert.ChangeType(v, u, Inv);
			// Here only hex strings, Default and named colors are read, each with an optional
			// Color. prefix. Xamarin.Forms' color converter also reads rgb, rgba, hsl and hsla
			// forms.
			if (u == typeof(Color))
			{
				if (v.StartsWith("#")) return Color.FromHex(v);
				if (v.StartsWith("Color.")) v = v.Substring(6);
				if (v == "Default") return Color.Default;
				if (Color.TryNamed(v, out var c)) return c;
				throw new FormatException($"Cannot convert \"{v}\" into Color");
			}
			if (u == typeof(Thickness))
			{
				var p = Ds(v);
				return p.Length == 1 ? new Thickness(p[0]) : p.Length == 2 ? new Thickness(p[0], p[1]) : new Thickness(p[0], p[1], p[2], p[3]);
			}
			if (u == typeof(CornerRadius)) { var p = Ds(v); return p.Length == 1 ? new CornerRadius(p[0]) : new CornerRadius(p[0], p[1], p[2], p[3]); }
			if (u == typeof(LayoutOptions)) { var f = typeof(LayoutOptions).GetField(v.Replace("LayoutOptions.", "")); if (f == null) throw new FormatException(v); return f.GetValue(null); }
			if (u == typeof(GridLength)) return Grid(v);
			if (u == typeof(RowDefinitionCollection)) { var c = new RowDefinitionCollection(); foreach (var p in v.Split(',')) c.Add(new RowDefinition { Height = Grid(p) }); return c; }
			if (u == typeof(ColumnDefinitionCollection)) { var c = new ColumnDefinitionCollection(); foreach (var p in v.Split(',')) c.Add(new ColumnDefinition { Width = Grid(p) }); return c; }
			if (u == typeof(Rectangle)) { var p = Ds(v); return new Rectangle(p[0], p[1], p[2], p[3]); }
			if (u == typeof(Point)) { var p = Ds(v); return new Point(p[0], p[1]); }
			if (u == typeof(Size)) { var p = Ds(v); return new Size(p[0], p[1]); }
			if (u == typeof(Keyboard)) { var p = typeof(Keyboard).GetProperty(v.Replace("Keyboard.", ""), BindingFlags.Public | BindingFlags.Static); if (p == null) throw new FormatException(v); return p.GetValue(null); }
			if (u == typeof(Easing)) { var f = typeof(Easing).GetField(v.Replace("Easing.", ""), BindingFlags.Public | BindingFlags.Static); if (f == null) throw new FormatException(v); return f.GetValue(null); }
			if (u == typeof(Constraint)) return Constraint.Constant(D(v));
			if (u == typeof(FlexBasis)) return v == "Auto" ? FlexBasis.Auto : v.EndsWith("%") ? new FlexBasis((float)(D(v.TrimEnd('%')) / 100), true) : new FlexBasis((float)D(v));
			if (u == typeof(IVisual)) { var p = typeof(VisualMarker).GetProperty(v); if (p == null) throw new FormatException(v); return p.GetValue(null); }
			if (u == typeof(TimeSpan)) return TimeSpan.Parse(v, Inv);
			if (u == typeof(DateTime)) return DateTime.Parse(v, Inv);
			if (u == typeof(Uri)) return new Uri(v, UriKind.RelativeOrAbsolute);
			if (u == typeof(Brush)) return new SolidColorBrush((Color)FromString(v, typeof(Color)));
			if (u == typeof(IList<string>)) return v.Split(',').Select(x => x.Trim()).ToList();
			var tca = u.GetCustomAttribute<TypeConverterAttribute>();
			if (tca != null) { var ct = Type.GetType(tca.ConverterTypeName); if (ct != null && Activator.CreateInstance(ct) is TypeConverter tc) return tc.ConvertFromInvariantString(v); }
			var op = u.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == u && m.GetParameters()[0].ParameterType == typeof(string));
			if (op != null) return op.Invoke(null, new object[] { s });
			var sc = System.ComponentModel.TypeDescriptor.GetConverter(u);
			if (sc != null && sc.CanConvertFrom(typeof(string))) return sc.ConvertFromInvariantString(v);
			throw new FormatException($"Cannot convert \"{v}\" into {u}");
		}

		static GridLength Grid(string v)
		{
			v = v.Trim();
			if (v.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
			if (v == "*") return GridLength.Star;
			if (v.EndsWith("*")) return new GridLength(D(v.TrimEnd('*')), GridUnitType.Star);
			return new GridLength(D(v));
		}
	}
}
