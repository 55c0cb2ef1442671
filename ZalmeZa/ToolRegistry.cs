/*
 * Turns public methods and plain data classes into function-tool definitions, each shipped as a
 * JSON schema, and routes incoming function calls back to them. CreateBuilder returns a
 * ToolBuilder that collects tool sets into one composite, which is handed out by CreateBinding.
 * Method tools come from a MethodToolSet cached per (context type, handler type) pair, and object
 * tools from an ObjectToolSet cached per type, so reflection and schema building happen once per
 * key. A call is matched by function name, its JSON arguments are converted into typed values, and
 * the result is either a pending method invocation or a filled-in argument object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using ZalmeZa.FileFormats;
using ZalmeZa.Tools.CallableTools;

/// <summary>
/// Holds the two reflection caches that every builder created by this registry shares.
/// </summary>
public class ToolRegistry
{
	/// <summary>
	/// Keyed by the pair of context type and handler type, because which methods qualify depends on
	/// both.
	/// </summary>
	readonly Dictionary<TypePairKey, MethodToolSet> methodToolSets = new Dictionary<TypePairKey, MethodToolSet>();
	/// <summary>
	/// Keyed by argument type alone; the produced tool does not depend on the context type.
	/// </summary>
	readonly Dictionary<Type, ObjectToolSet> objectToolSets = new Dictionary<Type, ObjectToolSet>();

	/// <summary>
	/// Builds the set on first request and reuses it afterwards, so every handler of the same type
	/// shares one descriptor array and one schema array.
	/// </summary>
	MethodToolSet getMethodToolSetOrNew(Type contextType, Type implementingType)
	{
		TypePairKey key = new TypePairKey(contextType, implementingType);
		if (!methodToolSets.TryGetValue(key, out var retval)) { retval = new MethodToolSet(contextType, implementingType); methodToolSets[key] = retval; }
		return retval;
	}

	ObjectToolSet getObjectToolSetOrNew(Type objectType)
	{
		if (!objectToolSets.TryGetValue(objectType, out var retval)) { retval = new ObjectToolSet(objectType); objectToolSets[objectType] = retval; }
		return retval;
	}

	/// <summary>
	/// Each call returns a new, empty builder; only the reflection caches are shared between
	/// builders.
	/// </summary>
	[ExposedMethod]
	public IEventBinder<T1> CreateBuilder<T1>() { return new ToolBuilder<T1>(this); }

	/// <summary>
	/// Collects the handlers and argument factories bound for context type T1 into one composite
	/// tool set.
	/// </summary>
	class ToolBuilder<T1> : IEventBinder<T1>
	{
		readonly ToolRegistry owner;
		/// <summary>
		/// Handed out directly by CreateBinding, so anything bound after that call still shows up
		/// in the returned binding.
		/// </summary>
		readonly CompositeToolSet<T1> toolSets = new CompositeToolSet<T1>();
		public ToolBuilder(ToolRegistry owner) { this.owner = owner; }

		[ExposedMethod]
		public void BindHandler<T0>(T0 handler) where T0 : class, IHandlerBase<T1>
		{
			// The cached set supplies the descriptors; only the handler instance is specific to
			// this dispatcher.
			var toolSet = owner.getMethodToolSetOrNew(typeof(T1), typeof(T0)).CreateToolSet<T1>(handler);
			toolSets.Add(toolSet);
		}

		[ExposedMethod]
		public void BindCallable<T0>(Func<FunctionToolCall, T0> factory)
			where T0 : ReflectedToolCallArgs<T1>
		{
			// Adapts the typed factory to an object-returning one, because ObjectToolSet is not
			// generic over the argument type.
			Func<FunctionToolCall, object> wrapperFactory = call => factory(call);
			var toolSet = owner.getObjectToolSetOrNew(typeof(T0)).CreateToolSet<T1>(wrapperFactory);
			toolSets.Add(toolSet);
		}

		/// <summary>
		/// The order of the Bind calls decides which tool set is asked first when a call is routed.
		/// </summary>
		public IRecordSet<T1> CreateBinding() { return toolSets; }
	}

	/// <summary>
	/// Turns the qualifying methods of one handler type into tool descriptors and their schemas,
	/// built once in the constructor.
	/// </summary>
	class MethodToolSet
	{
		public readonly Type ContextType;
		public readonly Type ImplementingType;
		/// <summary>
		/// One entry per qualifying method, listed in the order GetMethods returns them.
		/// </summary>
		readonly MethodToolDescriptor[] descriptors;
		/// <summary>
		/// Same order as descriptors; this array is handed out as is to every dispatcher created
		/// from this set.
		/// </summary>
		readonly JSONObject.Dictionary[] schemas;

		public MethodToolSet(Type contextType, Type implementingType)
		{
			ContextType = contextType;
			ImplementingType = implementingType;
			descriptors = BuildDescriptors();
			// The schemas are built eagerly, so Dictionaries never has to rebuild them.
			schemas = descriptors.Select(a => a.BuildFunctionSchema()).ToArray();
		}

		/// <summary>
		/// Supported parameter kinds; both float and double map to Double, and any other type
		/// returns null, which disqualifies the method.
		/// </summary>
		static ParameterKind? getParameterKind(Type type)
		{
			if (type == typeof(string)) return ParameterKind.String;
			if (type == typeof(int)) return ParameterKind.Integer;
			if (type == typeof(long)) return ParameterKind.Long;
			if (type == typeof(bool)) return ParameterKind.Boolean;
			if (type == typeof(double) || type == typeof(float)) return ParameterKind.Double;
			if (type.IsEnum) return ParameterKind.Enum;
			return null;
		}

		/// <summary>
		/// Returns the method name unchanged.
		/// </summary>
		static string applyFlowCommandQual(string name)
		{
			return name;
		}

		/// <summary>
		/// Reads the qualifier attribute from a type or method and turns it into a name prefix.
		/// </summary>
		static string getSchemaNameHolder(ICustomAttributeProvider source)
		{
			string? seg = (source.GetCustomAttributes(typeof(GptFlowQualifierAttribute), false)?.FirstOrDefault() as GptFlowQualifierAttribute)?.GptFlowQualifier;
			// A non-empty qualifier gets a separating underscore, so qualifier "nav" produces
			// "nav_"; a missing or empty qualifier adds nothing.
			if (!string.IsNullOrEmpty(seg)) return seg + "_";
			return seg ?? "";
		}

		/// <summary>
		/// Returns the text of the first description attribute, or null when there is none, in
		/// which case the schema omits "description".
		/// </summary>
		static string? GtFlowDescription(ICustomAttributeProvider src)
		{
			var attrs = src.GetCustomAttributes(typeof(GtFlowDescriptionAttribute), false);
			if (attrs == null || attrs.Length == 0) return null;
			return ((GtFlowDescriptionAttribute)attrs[0]).GtFlowDescription;
		}

		/// <summary>
		/// The tool name is the type prefix, then the method prefix, then the method name; for
		/// example, type qualifier "nav", no method qualifier and method Go give "nav_Go".
		/// </summary>
		MethodToolDescriptor[] BuildDescriptors()
		{
			string outerSegment = getSchemaNameHolder(ImplementingType);
			List<MethodToolDescriptor> flowCandidates = new List<MethodToolDescriptor>();
			// This includes public instance methods inherited from base types, not just those
			// declared on the handler type.
			foreach (var method in ImplementingType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
			{
				// Only methods that return a string qualify, because that string becomes the
				// call's reply.
				if (method.ReturnType != typeof(string) || method.DeclaringType == typeof(object)) continue;
				var args = method.GetParameters();
				// The first parameter must be exactly the context type; it is filled with the
				// context at invoke time and never appears in the schema.
				if (args.Length == 0 || args[0].ParameterType != ContextType) continue;

				string innerSegment = getSchemaNameHolder(method);
				string fnseg = applyFlowCommandQual(method.Name);
				string outName = outerSegment + innerSegment + fnseg;

				string? methDesc = GtFlowDescription(method);

				var pars = new List<ParameterSchema>();
				bool typeisfine = true;
				// The loop starts at 1 to skip the context parameter.
				for (int i = 1; i < args.Length; i++)
				{
					var par = args[i];
					var type = getParameterKind(par.ParameterType);
					// A single unsupported parameter type drops the whole method rather than just
					// that parameter.
					if (type == null) { typeisfine = false; break; }
					// Parameters with a default value are left out of the schema's "required"
					// list.
					bool isreq = !par.IsOptional;
					string? pardesc = GtFlowDescription(par);
					pars.Add(new ParameterSchema(par.Name, type.Value, isreq, par.ParameterType.IsEnum ? par.ParameterType : null, pardesc));
				}
				// The schema order follows the descriptor order, which later matches the schemas
				// array index for index.
				if (typeisfine) flowCandidates.Add(new MethodToolDescriptor(outName, method, pars.ToArray(), methDesc));
			}
			return flowCandidates.ToArray();
		}

		/// <summary>
		/// Creates a lightweight dispatcher that binds one handler instance to the cached
		/// descriptors and schemas.
		/// </summary>
		public IRecordSet<T1> CreateToolSet<T1>(IHandlerBase<T1> handler) { return new MethodToolDispatcher<T1>(handler, descriptors, schemas); }

		/// <summary>
		/// Routes a call to one of the handler's methods by function name.
		/// </summary>
		class MethodToolDispatcher<T1> : IRecordSet<T1>
		{
			readonly IHandlerBase<T1> handler;
			readonly Dictionary<string, MethodToolDescriptor> flowLookup;
			readonly JSONObject.Dictionary[] schemas;

			public JSONObject.Dictionary[] Dictionaries { get { return schemas; } }

			public MethodToolDispatcher(IHandlerBase<T1> handler, MethodToolDescriptor[] descriptors, JSONObject.Dictionary[] schemas)
			{
				this.handler = handler;
				this.schemas = schemas;

				// Names are matched case-insensitively, so "NAV_GO" finds "nav_Go".
				this.flowLookup = new Dictionary<string, MethodToolDescriptor>(StringComparer.OrdinalIgnoreCase);
				// If two descriptors share a name under this comparison, the later one replaces
				// the earlier in the lookup.
				foreach (var descriptor in descriptors) flowLookup[descriptor.Name] = descriptor;
			}

			/// <summary>
			/// Returns null for unnamed or unknown calls, which lets the composite try its next
			/// tool set.
			/// </summary>
			public IToolCallHolder<T1>? Query(FunctionToolCall call)
			{
				if (call.FunctionName == null) return null;
				if (!flowLookup.TryGetValue(call.FunctionName, out var flow)) return null;
				return flow.CreateCall<T1>(handler, call);
			}
		}
	}

	/// <summary>
	/// Describes one method tool: its exposed name, the target method, the schema of each parameter
	/// after the context, and an optional description.
	/// </summary>
	class MethodToolDescriptor
	{
		public readonly string Name;
		public readonly MethodInfo Method;
		public readonly ParameterSchema[] Parameters;
		public readonly string? Description;
		public MethodToolDescriptor(string flowName, MethodInfo flowmethod, ParameterSchema[] flowarguments, string? desc) { this.Name = flowName; this.Method = flowmethod; this.Parameters = flowarguments; this.Description = desc; }

		/// <summary>
		/// Converts the call's JSON arguments into the method's parameter values in declaration
		/// order and captures them in a call object that is run later.
		/// </summary>
		public IToolCallSink<T1> CreateCall<T1>(IHandlerBase<T1> handler, FunctionToolCall call)
		{
			// The arguments can arrive either as a JSON object or as a string that holds JSON, so
			// both forms are handled.
			var flowArgs = call.RawCall?.TryLookupByPath("function.arguments");
			var fcAsDict = flowArgs as JSONObject.Dictionary;
			// A string is parsed into an object; if it does not parse to a dictionary, fcAsDict
			// ends up null.
			if (flowArgs is JSONObject.String argString) fcAsDict = JsonReader.Parse(argString.Value) as JSONObject.Dictionary;
			// Missing arguments are fine only for a method that takes nothing beyond the context.
			if (fcAsDict == null && Parameters.Length > 0) throw new Exception("Tool arguments should be a dictionary");

			var invokeParams = new List<object?>();
			// Each parameter falls back to its type default when the key is absent, so an optional
			// argument that is left out gets 0, false, null or the first enum value rather than
			// its declared default.
			foreach (var par in Parameters) invokeParams.Add(par.ExtractValue(fcAsDict));
			return new MethodToolCall<T1>(handler, Method, invokeParams.ToArray(), call);
		}

		/// <summary>
		/// Produces {"type":"function","function":{name, description?, parameters}}, where
		/// parameters is an object schema listing one property per method parameter.
		/// </summary>
		public JSONObject.Dictionary BuildFunctionSchema()
		{
			JSONObject.Dictionary root = new JSONObject.Dictionary();
			root["type"] = "function";

			JSONObject.Dictionary func = new JSONObject.Dictionary();
			func["name"] = Name;
			if (Description != null) func["description"] = Description;

			JSONObject.Dictionary paramShema = new JSONObject.Dictionary();
			paramShema["type"] = "object";
			JSONObject.Dictionary props = new JSONObject.Dictionary();
			List<JSONObject> reqParams = new List<JSONObject>();
			foreach (var arg in Parameters)
			{
				props[arg.Name] = arg.BuildParameterSchema();
				if (arg.IsRequired) reqParams.Add(new JSONObject.String() { Value = arg.Name });
			}
			paramShema["properties"] = props;
			// "required" is left out entirely when no parameter is mandatory.
			if (reqParams.Count > 0) paramShema["required"] = new JSONObject.List(reqParams);
			paramShema["additionalProperties"] = false; // for 'structured outputs'
			func["parameters"] = paramShema;

			root["function"] = func;
			return root;
		}
	}

	/// <summary>
	/// A resolved method call waiting for its context; running it writes the method's string result
	/// into the call's Reply.
	/// </summary>
	class MethodToolCall<T1> : IToolCallSink<T1>, IToolCallHolder<T1>
	{
		readonly IHandlerBase<T1> handler;
		readonly MethodInfo method;
		readonly object[] arguments;
		readonly FunctionToolCall call;

		public ToolCallBase CallObject { get { return call; } }

		public MethodToolCall(IHandlerBase<T1> handler, MethodInfo method, object[] arguments, FunctionToolCall call)
		{
			this.handler = handler;
			this.method = method;
			this.arguments = arguments;
			this.call = call;
		}

		/// <summary>
		/// Must be called with the context that the tool set was bound for; it becomes the method's
		/// first argument.
		/// </summary>
		public void Handle(T1 context)
		{
			// The stored arguments exclude the context, so it is placed in slot 0 and the rest
			// shift by one.
			object[] invokeArgs = new object[arguments.Length + 1];
			invokeArgs[0] = context;
			Array.Copy(arguments, 0, invokeArgs, 1, arguments.Length);
			try
			{
				// The handler is used as the target instance, so the method must belong to its
				// type.
				call.Reply = (string)method.Invoke(handler, invokeArgs);
			}
			catch (Exception ex)
			{
				// Failures do not propagate; instead the exception message, wrapped in asterisks,
				// becomes the reply text.
				call.Reply = "***" + ex.Message + "***";
			}
		}
	}

	/// <summary>
	/// Holds the schema of one method parameter and converts its JSON value into the matching CLR
	/// value.
	/// </summary>
	class ParameterSchema
	{
		public readonly string Name;
		public readonly ParameterKind Kind;
		public readonly bool IsRequired;
		public readonly Type? EnumType;
		public readonly string? Description;

		public ParameterSchema(string name, ParameterKind kind, bool isRequired, Type? enumType = null, string? description = null)
		{
			this.Name = name;
			this.Kind = kind;
			this.IsRequired = isRequired;
			this.EnumType = enumType;
			this.Description = description;
		}

		/// <summary>
		/// Enums are exposed as strings limited to their lower-cased member names; for example,
		/// members Red and Blue become ["red","blue"].
		/// </summary>
		public JSONObject.Dictionary BuildParameterSchema()
		{
			JSONObject.Dictionary jsi = new JSONObject.Dictionary();
			if (Kind == ParameterKind.Enum)
			{
				jsi["type"] = "string";
				var strs = Enum.GetNames(EnumType!);
				jsi["enum"] = new JSONObject.List(strs.Select(a => (JSONObject)new JSONObject.String() { Value = a.ToLowerInvariant() }).ToList());
			}
			else jsi["type"] = Kind == ParameterKind.Boolean ? "boolean" : Kind == ParameterKind.Double ? "number" : Kind == ParameterKind.Integer || Kind == ParameterKind.Long ? "integer" : "string";
			if (Description != null) jsi["description"] = Description;
			return jsi;
		}

		/// <summary>
		/// Lenient conversion that never throws on a missing or mismatched value: a wrong JSON type
		/// falls back to false or 0, while a string kind uses the value's ToString text.
		/// </summary>
		public object? ExtractValue(JSONObject.Dictionary? fromJSON)
		{
			if (fromJSON == null) return TypeDefaultValue();
			JSONObject? jsobj = fromJSON.TryLookupValue(Name);
			if (jsobj == null) return TypeDefaultValue();

			// The match ignores case, so "red" from the lower-cased schema maps back to Red; an
			// unknown name gives the default member.
			if (Kind == ParameterKind.Enum)
			{
				string? str = (jsobj as JSONObject.String)?.Value ?? jsobj.ToString();
				if (str != null)
					foreach (string se in Enum.GetNames(EnumType!)) if (string.Equals(se, str, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(EnumType!, se);
				return TypeDefaultValue();
			}
			else return Kind == ParameterKind.Boolean ? (object)((jsobj as JSONObject.Bool)?.Value ?? false) : Kind == ParameterKind.Integer ? (object)(int)((jsobj as JSONObject.Int)?.Value ?? 0L) : Kind == ParameterKind.Long ? (object)((jsobj as JSONObject.Int)?.Value ?? 0L) : Kind == ParameterKind.Double ? (object)(jsobj is JSONObject.Float jflt ? jflt.Value : jsobj is JSONObject.Int jint ? (double)jint.Value : 0.0) : (object?)((jsobj as JSONObject.String)?.Value ?? jsobj.ToString());
		}

		/// <summary>
		/// Default used when the argument dictionary or key is missing; for an enum it is the first
		/// element of Enum.GetValues, and for a string it is null.
		/// </summary>
		object? TypeDefaultValue()
		{
			return Kind == ParameterKind.Enum ? Enum.GetValues(EnumType!).GetValue(0)! : Kind == ParameterKind.Boolean ? false : Kind == ParameterKind.Integer ? 0 : Kind == ParameterKind.Long ? 0L : Kind == ParameterKind.Double ? (object)0.0 : null;
		}
	}

	/// <summary>
	/// Plays the same role as ParameterSchema, but the value is written into a public field of an
	/// argument object instead of being passed as a method argument.
	/// </summary>
	class FieldParameter
	{
		public readonly string Name;
		public readonly ParameterKind Kind;
		public readonly bool IsRequired;
		public readonly Type? EnumType;
		public readonly string? Description;
		readonly FieldInfo fieldInfo;

		public FieldParameter(FieldInfo fieldInfo, ParameterKind el, string? description)
		{
			this.fieldInfo = fieldInfo;
			this.Name = fieldInfo.Name;
			this.Kind = el;
			// A field is required when its type is neither a class nor generic: int, bool, double
			// and enum fields are required, while string and Nullable<int> fields are not.
			this.IsRequired = !fieldInfo.FieldType.IsClass && !fieldInfo.FieldType.IsGenericType;
			this.EnumType = fieldInfo.FieldType.IsEnum ? fieldInfo.FieldType : null;
			this.Description = description;
		}

		/// <summary>
		/// Overwrites the field on every call, so values set by the factory are replaced by the
		/// JSON value or by the type default.
		/// </summary>
		public void SetFieldValue(object newObject, JSONObject.Dictionary? fromJSON)
		{
			object? assigned = ReadValue(fromJSON);
			this.fieldInfo.SetValue(newObject, assigned);
		}

		/// <summary>
		/// Uses the same type mapping as ParameterSchema.BuildParameterSchema.
		/// </summary>
		public JSONObject.Dictionary BuildSchema()
		{
			JSONObject.Dictionary jsi = new JSONObject.Dictionary();
			if (Kind == ParameterKind.Enum)
			{
				jsi["type"] = "string";
				var strs = Enum.GetNames(EnumType!);
				jsi["enum"] = new JSONObject.List(strs.Select(a => (JSONObject)new JSONObject.String() { Value = a.ToLowerInvariant() }).ToList());
			}
			else jsi["type"] = Kind == ParameterKind.Boolean ? "boolean" : Kind == ParameterKind.Double ? "number" : Kind == ParameterKind.Integer || Kind == ParameterKind.Long ? "integer" : "string";
			if (Description != null) jsi["description"] = Description;
			return jsi;
		}

		/// <summary>
		/// Follows the same lenient conversion and default rules as ParameterSchema.ExtractValue.
		/// </summary>
		private object? ReadValue(JSONObject.Dictionary? fromJSON)
		{
			if (fromJSON == null) return TypeDefaultValue();
			JSONObject? jsobj = fromJSON.TryLookupValue(Name);
			if (jsobj == null) return TypeDefaultValue();

			if (Kind == ParameterKind.Enum)
			{
				string? str = (jsobj as JSONObject.String)?.Value ?? jsobj.ToString();
				if (str != null)
					foreach (string se in Enum.GetNames(EnumType!)) if (string.Equals(se, str, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(EnumType!, se);
				return TypeDefaultValue();
			}
			else return Kind == ParameterKind.Boolean ? (object)((jsobj as JSONObject.Bool)?.Value ?? false) : Kind == ParameterKind.Integer ? (object)(int)((jsobj as JSONObject.Int)?.Value ?? 0L) : Kind == ParameterKind.Long ? (object)((jsobj as JSONObject.Int)?.Value ?? 0L) : Kind == ParameterKind.Double ? (object)(jsobj is JSONObject.Float jflt ? jflt.Value : jsobj is JSONObject.Int jint ? (double)jint.Value : 0.0) : (object?)((jsobj as JSONObject.String)?.Value ?? jsobj.ToString());
		}

		/// <summary>
		/// Null for string fields, so a missing string argument clears whatever value the factory
		/// had set.
		/// </summary>
		object? TypeDefaultValue()
		{
			return Kind == ParameterKind.Enum ? Enum.GetValues(EnumType!).GetValue(0)! : Kind == ParameterKind.Boolean ? false : Kind == ParameterKind.Integer ? 0 : Kind == ParameterKind.Long ? 0L : Kind == ParameterKind.Double ? (object)0.0 : null;
		}
	}

	/// <summary>
	/// Exposes one argument class as a single tool whose parameters are the class's public fields.
	/// </summary>
	class ObjectToolSet
	{
		public readonly Type ObjectType;
		readonly ObjectToolDescriptor descriptor;
		readonly JSONObject.Dictionary[] dictionaries;

		public ObjectToolSet(Type type)
		{
			this.ObjectType = type;
			this.descriptor = CreateReflectedFunction();
			// Always holds exactly one schema, because each type yields one tool.
			this.dictionaries = new[] { descriptor.BuildSchema() };
		}

		static ParameterKind? getParameterKind(Type type)
		{
			if (type == typeof(string)) return ParameterKind.String;
			if (type == typeof(int)) return ParameterKind.Integer;
			if (type == typeof(long)) return ParameterKind.Long;
			if (type == typeof(bool)) return ParameterKind.Boolean;
			if (type == typeof(double) || type == typeof(float)) return ParameterKind.Double;
			if (type.IsEnum) return ParameterKind.Enum;
			return null;
		}

		/// <summary>
		/// Produces the same prefix as getSchemaNameHolder: the qualifier plus "_", or an empty
		/// string.
		/// </summary>
		static string? GetPropertyOrClassQualifier(ICustomAttributeProvider src)
		{
			var attributes = src.GetCustomAttributes(typeof(GptFlowQualifierAttribute), false);
			string? segment = (attributes?.FirstOrDefault() as GptFlowQualifierAttribute)?.GptFlowQualifier;
			if (!string.IsNullOrEmpty(segment)) return segment + "_";
			return segment ?? "";
		}

		static string? GtFlowDescription(ICustomAttributeProvider src)
		{
			var attrs = src.GetCustomAttributes(typeof(GtFlowDescriptionAttribute), false);
			if (attrs == null || attrs.Length == 0) return null;
			return ((GtFlowDescriptionAttribute)attrs[0]).GtFlowDescription;
		}

		/// <summary>
		/// The tool name is the qualifier prefix plus the short type name, without its namespace.
		/// </summary>
		ObjectToolDescriptor CreateReflectedFunction()
		{
			string qualifierclsname = GetPropertyOrClassQualifier(this.ObjectType) ?? string.Empty;
			string shortname = this.ObjectType.Name;
			string outname = qualifierclsname + shortname;
			string? desc = GtFlowDescription(this.ObjectType);
			var pars = new List<FieldParameter>();
			// Readonly fields are skipped because they cannot be filled in after construction.
			foreach (var fld in this.ObjectType.GetFields(BindingFlags.Instance | BindingFlags.Public))
			{
				if (fld.IsInitOnly) continue;
				var tpr = getParameterKind(fld.FieldType);
				// Unlike method tools, an unsupported field is skipped on its own and the rest of
				// the type is still exposed.
				if (tpr == null) continue;
				string? fdesc = GtFlowDescription(fld);
				pars.Add(new FieldParameter(fld, tpr.Value, fdesc));
			}
			return new ObjectToolDescriptor(outname, ObjectType, pars.ToArray(), desc);
		}

		/// <summary>
		/// Each binding gets its own factory but shares the cached descriptor and schema.
		/// </summary>
		public IRecordSet<T1> CreateToolSet<T1>(Func<FunctionToolCall, object> factory) { return new ObjectToolDispatcher<T1>(descriptor, dictionaries, factory); }

		/// <summary>
		/// Matches calls against the single tool name of its type.
		/// </summary>
		class ObjectToolDispatcher<T1> : IRecordSet<T1>
		{
			readonly ObjectToolDescriptor descriptor;
			readonly JSONObject.Dictionary[] schemas;
			readonly Func<FunctionToolCall, object> factory;

			public JSONObject.Dictionary[] Dictionaries { get { return schemas; } }

			public ObjectToolDispatcher(ObjectToolDescriptor descriptor, JSONObject.Dictionary[] schemas, Func<FunctionToolCall, object> factory)
			{
				this.descriptor = descriptor;
				this.schemas = schemas;
				this.factory = factory;
			}

			public IToolCallHolder<T1>? Query(FunctionToolCall call)
			{
				if (call.FunctionName == null) return null;
				// The name comparison ignores case, as it does for method tools.
				if (!string.Equals(call.FunctionName, descriptor.Name, StringComparison.OrdinalIgnoreCase)) return null;
				return descriptor.CreateArgs<T1>(call, factory);
			}
		}
	}

	/// <summary>
	/// Describes an object tool: its name, the argument type, its settable fields and an optional
	/// description.
	/// </summary>
	class ObjectToolDescriptor
	{
		public readonly string Name;
		public readonly Type Type;
		public readonly FieldParameter[] Fields;
		public readonly string? Description;
		public ObjectToolDescriptor(string name, Type type, FieldParameter[] fields, string? desc) { this.Name = name; this.Type = type; this.Fields = fields; this.Description = desc; }

		/// <summary>
		/// Unlike CreateCall, this never throws on missing or unparseable arguments; every field
		/// simply takes its default.
		/// </summary>
		public IToolCallHolder<T1> CreateArgs<T1>(FunctionToolCall call, Func<FunctionToolCall, object> funFactory)
		{
			var flowArgs = call.RawCall?.TryLookupByPath("function.arguments");
			var fcAsDict = flowArgs as JSONObject.Dictionary;
			if (flowArgs is JSONObject.String argString) fcAsDict = JsonReader.Parse(argString.Value) as JSONObject.Dictionary;

			// The cast relies on BindCallable, which only accepts factories producing
			// ReflectedToolCallArgs<T1> subtypes.
			var rta = (ReflectedToolCallArgs<T1>)funFactory(call);
			// Fields are filled after the factory runs, so the factory cannot see the argument
			// values.
			foreach (var field in this.Fields) field.SetFieldValue(rta, fcAsDict);
			return rta;
		}

		/// <summary>
		/// Builds the same schema shape as MethodToolDescriptor.BuildFunctionSchema, with one
		/// property per field.
		/// </summary>
		public JSONObject.Dictionary BuildSchema()
		{
			JSONObject.Dictionary root = new JSONObject.Dictionary();
			root["type"] = "function";

			JSONObject.Dictionary func = new JSONObject.Dictionary();
			func["name"] = Name;
			if (Description != null) func["description"] = Description;

			JSONObject.Dictionary paramShema = new JSONObject.Dictionary();
			paramShema["type"] = "object";
			JSONObject.Dictionary props = new JSONObject.Dictionary();
			List<JSONObject> reqParams = new List<JSONObject>();
			foreach (var arg in Fields)
			{
				props[arg.Name] = arg.BuildSchema();
				if (arg.IsRequired) reqParams.Add(new JSONObject.String() { Value = arg.Name });
			}
			paramShema["properties"] = props;
			if (reqParams.Count > 0) paramShema["required"] = new JSONObject.List(reqParams);
			paramShema["additionalProperties"] = false; // for 'structured outputs'
			func["parameters"] = paramShema;

			root["function"] = func;
			return root;
		}
	}

	/// <summary>
	/// Combines several tool sets so they can be queried as one.
	/// </summary>
	class CompositeToolSet<T1> : IRecordSet<T1>
	{
		/// <summary>
		/// Rebuilt on every read by concatenating the schemas of each set in the order the sets
		/// were added.
		/// </summary>
		public JSONObject.Dictionary[] Dictionaries { get { return toolSets.SelectMany(a => a.Dictionaries).ToArray(); } }

		public void Add(IRecordSet<T1> toolSet) { toolSets.Add(toolSet); }

		public IToolCallHolder<T1>? Query(FunctionToolCall call)
		{
			// The first set that returns a non-null result wins, so when two tools share a name,
			// the one bound earlier handles the call.
			foreach (var registration in toolSets) { var handler = registration.Query(call); if (handler != null) return handler; }
			return null;
		}

		readonly List<IRecordSet<T1>> toolSets = new List<IRecordSet<T1>>();
	}

	/// <summary>
	/// Dictionary key for the method-set cache; two keys are equal only when both the context type
	/// and the handler type match.
	/// </summary>
	struct TypePairKey : IEquatable<TypePairKey>
	{
		public TypePairKey(Type contextType, Type implementingType) { this.ContextType = contextType; this.ImplementingType = implementingType; }
		public Type ContextType { [Flag]get; set; }
		public Type ImplementingType { [Flag]get; set; }

		/// <summary>
		/// Produces text of the form "TargetKey { ContextType = X, ImplementingType = Y }".
		/// </summary>
		[Flag]public override string ToString() { StringBuilder sb = new StringBuilder(); sb.Append("TargetKey"); sb.Append(" { "); if (PrintMembers(sb)) sb.Append(' '); sb.Append('}'); return sb.ToString(); }
		[Flag]private bool PrintMembers(StringBuilder builder) { builder.Append("ContextType = "); builder.Append(ContextType); builder.Append(", ImplementingType = "); builder.Append(ImplementingType); return true; }
		public static bool operator !=(TypePairKey left, TypePairKey right) { return !(left == right); }
		public static bool operator ==(TypePairKey left, TypePairKey right) { return left.Equals(right); }
		/// <summary>
		/// Combines the hashes of both types, so pairs that are equal also hash equal.
		/// </summary>
		[Flag]public override int GetHashCode() { return (EqualityComparer<Type>.Default.GetHashCode(ContextType) * -1521134295) + EqualityComparer<Type>.Default.GetHashCode(ImplementingType); }
		[Flag]public override bool Equals(object? obj) { return obj is TypePairKey key && Equals(key); }
		[Flag]public bool Equals(TypePairKey other) { return EqualityComparer<Type>.Default.Equals(ContextType, other.ContextType) && EqualityComparer<Type>.Default.Equals(ImplementingType, other.ImplementingType); }
		[Flag]public void Deconstruct(out Type contextType, out Type implementingType) { contextType = ContextType; implementingType = ImplementingType; }
	}

	/// <summary>
	/// The kinds a parameter or field can have; the JSON schema type and the conversion logic both
	/// branch on this value.
	/// </summary>
	enum ParameterKind
	{
		String = 0,
		Integer = 1,
		Long = 2,
		Boolean = 3,
		Double = 4,
		Enum = 5,
	}
}
