/*
 * Builds a table of typed records from XML and later patches it. Read parses a document and
 * creates or reuses one record per element id. It sets plain fields at once and defers Ref-typed
 * fields until the whole document is read; then Link derives back-links, part chains and curves.
 * Load runs Read for the base data. ApplyOverride runs it again on the same table and notes which
 * types and id.field pairs it touched, which the GetPatchState methods report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Game
{
	/// <summary>
	/// The reference data, read from reference.xml: one element a record, named after its Game
	/// type, whose attributes set its public fields. A field of a Ref type holds the other record's
	/// id, a list holds values or ids separated by commas. reference_override.xml has the same form:
	/// a known id gets the fields it names replaced, a new id adds a record.
	/// </summary>
	public class Reference : IReference
	{
		/// <summary>
		/// One id space across all types: two records of different types cannot share an id.
		/// </summary>
		private Dictionary<string, Ref> records = new Dictionary<string, Ref>();
		/// <summary>
		/// Creation order, which GetAll keeps; records first added by an override come after all
		/// base records.
		/// </summary>
		private List<Ref> ordered = new List<Ref>();
		/// <summary>
		/// Type names, filled only by overrides.
		/// </summary>
		private HashSet<string> patchedGroups = new HashSet<string>();
		/// <summary>
		/// Entries of the form "id.attribute", filled only by overrides.
		/// </summary>
		private HashSet<string> patchedFields = new HashSet<string>();

		public static Reference Load(byte[] data)
		{
			var reference = new Reference();
			reference.Read(data, false);
			return reference;
		}

		public void ApplyOverride(byte[] data)
		{
			Read(data, true);
		}

		private void Read(byte[] data, bool isOverride)
		{
			XElement root = XDocument.Parse(Encoding.UTF8.GetString(data)).Root;
			var links = new List<Tuple<Ref, FieldInfo, string>>();
			foreach (XElement element in root.Elements())
			{
				string typeName = element.Name.LocalName;
				// Each element needs an id; a missing attribute gives null, and TryGetValue throws
				// on a null key.
				string id = (string)element.Attribute("id");
				Ref record;
				// A known id reuses the existing record, so an override changes only the
				// attributes it lists and keeps the rest.
				if (!records.TryGetValue(id, out record))
				{
					Type type = typeof(Ref).Assembly.GetType("Game." + typeName);
					if (type == null || !typeof(Ref).IsAssignableFrom(type))
					{
						throw new FormatException("Unknown record type " + typeName);
					}
					record = (Ref)Activator.CreateInstance(type);
					record.id = id;
					records[id] = record;
					ordered.Add(record);
				}
				foreach (XAttribute attribute in element.Attributes().Where(a => a.Name != "id"))
				{
					FieldInfo field = Field(record, attribute);
					if (IsLink(field.FieldType))
					{
						links.Add(Tuple.Create(record, field, attribute.Value));
					}
					else
					{
						field.SetValue(record, Parse(field.FieldType, attribute.Value));
					}
					if (isOverride)
					{
						patchedFields.Add(id + "." + attribute.Name.LocalName);
					}
				}
				// Runs only for overrides. Patching a VehicleEngineRef adds "VehicleEngineRef",
				// "VehiclePartRef", "ItemRef" and any further bases short of Ref. This happens
				// even when the element lists only an id.
				for (Type type = record.GetType(); isOverride && type != typeof(Ref); type = type.BaseType)
				{
					patchedGroups.Add(type.Name);
				}
			}
			// Ids are resolved once every record of the file exists, so a record may name a later one.
			foreach (var link in links)
			{
				link.Item2.SetValue(link.Item1, Resolve(link.Item2.FieldType, link.Item3));
			}
			// Runs after every Read, so derived links and chains are rebuilt after an override
			// too.
			Link();
		}

		private static FieldInfo Field(Ref record, XAttribute attribute)
		{
			FieldInfo field = record.GetType().GetField(attribute.Name.LocalName);
			if (field == null)
			{
				throw new FormatException(record.GetType().Name + " has no field " + attribute.Name.LocalName);
			}
			return field;
		}

		private static bool IsLink(Type type)
		{
			// Recursive, so a list of Ref-typed items counts as a link and is resolved after the
			// document is read.
			return typeof(Ref).IsAssignableFrom(type) || (IsList(type) && IsLink(type.GetGenericArguments()[0]));
		}

		private static bool IsList(Type type)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
		}

		private static IList NewList(Type type, string value, Func<Type, string, object> item)
		{
			var list = (IList)Activator.CreateInstance(type);
			Type itemType = type.GetGenericArguments()[0];
			// Splits on commas, drops empty parts and trims each one: "a, b,,c" gives a, b and c.
			// An empty attribute gives an empty list, not null.
			foreach (string part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				list.Add(item(itemType, part.Trim()));
			}
			return list;
		}

		/// <summary>
		/// Numbers and dates use the invariant culture, and dates are read and kept as UTC. Enum
		/// values must match a member name or number.
		/// </summary>
		private static object Parse(Type type, string value)
		{
			if (type == typeof(string))
				return value;
			if (type == typeof(int))
				return int.Parse(value, CultureInfo.InvariantCulture);
			if (type == typeof(float))
				return float.Parse(value, CultureInfo.InvariantCulture);
			if (type == typeof(bool))
				return bool.Parse(value);
			if (type == typeof(DateTime))
				return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
			if (type.IsEnum)
				return Enum.Parse(type, value);
			if (IsList(type))
				return NewList(type, value, Parse);
			throw new FormatException("Unsupported field type " + type.Name);
		}

		private object Resolve(Type type, string value)
		{
			if (IsList(type))
				return NewList(type, value, Resolve);
			// An empty id clears a link; an override can use this to remove one.
			if (value.Length == 0)
				return null;
			Ref record;
			// An id that is missing, or that names a record of the wrong type, stops loading with
			// a FormatException.
			if (!records.TryGetValue(value, out record) || !type.IsInstanceOfType(record))
			{
				throw new FormatException("No " + type.Name + " with id " + value);
			}
			return record;
		}

		/// <summary>
		/// The links the data need not repeat: a grade's trick, an event's chain, a vehicle's upgrade
		/// chains and a curve's keys.
		/// </summary>
		private void Link()
		{
			foreach (TrickRef trick in GetAll<TrickRef>().Where(t => t.grades != null))
			{
				trick.grades.ForEach(g => g.parentTrick = trick);
			}
			foreach (StaticEventChainRef chain in GetAll<StaticEventChainRef>().Where(c => c.events != null))
			{
				chain.events.ForEach(e => e.parentEvtChain = chain);
			}
			foreach (VehicleRef vehicle in GetAll<VehicleRef>())
			{
				vehicle.upgradeChainsByCategory = new Dictionary<VehiclePart, List<VehiclePartRef>>
				{
					{ VehiclePart.Engine, Chain(vehicle.engines) },
					{ VehiclePart.Body, Chain(vehicle.bodies) },
					{ VehiclePart.Brakes, Chain(vehicle.brakes) },
					{ VehiclePart.Intake, Chain(vehicle.intakes) },
					{ VehiclePart.Suspension, Chain(vehicle.suspensions) },
					{ VehiclePart.Wheels, Chain(vehicle.wheels) }
				};
			}
			foreach (CurveRef curve in GetAll<CurveRef>().Where(c => c.keys != null))
			{
				// Pairs keys as (time, value): [0, 1, 0.5, 2, 1] gives keyframes (0, 1) and (0.5,
				// 2), and an odd last value is ignored.
				curve.curve = new UnityEngine.AnimationCurve(Enumerable.Range(0, curve.keys.Count / 2)
					.Select(i => new UnityEngine.Keyframe(curve.keys[2 * i], curve.keys[2 * i + 1])).ToArray());
			}
		}

		private static List<VehiclePartRef> Chain<T>(List<T> parts) where T : VehiclePartRef
		{
			// A vehicle with no list for a category still gets an empty chain for it.
			return parts != null ? parts.Cast<VehiclePartRef>().ToList() : new List<VehiclePartRef>();
		}

		public T Get<T>(string id) where T : class
		{
			Ref record;
			// Returns null for a null id, an unknown id or a record that is not a T.
			return id != null && records.TryGetValue(id, out record) ? record as T : null;
		}

		public T Find<T>(string id) where T : class
		{
			return Get<T>(id);
		}

		public List<T> GetAll<T>() where T : class
		{
			// Builds a new list on each call, filtered by type and in creation order.
			return ordered.OfType<T>().ToList();
		}

		public PatchState GetPatchStateForGroup(string group)
		{
			// group is a type name as gathered in Read, such as "VehiclePartRef".
			return patchedGroups.Contains(group) ? PatchState.Patched : PatchState.Unpatched;
		}

		public PatchState GetPatchStateForEntity(PricedRef entity, string field)
		{
			// field is the XML attribute name, which is the same as the field name.
			return patchedFields.Contains(entity.id + "." + field) ? PatchState.Patched : PatchState.Unpatched;
		}
	}
}
