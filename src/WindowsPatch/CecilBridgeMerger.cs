/*
 * Copies every type of a source module into a target module with Mono.Cecil and rewrites each
 * reference so that the merged result no longer points at the source assembly. Merge works in
 * phases. DeclareType creates empty clones and their generic parameters, and DeclareMembers adds
 * fields and method shells. CompleteType then fills base types, interfaces, constraints,
 * attributes, properties and events, and CompleteMethod fills signatures and bodies. The phases
 * are needed because later steps look clones up in the shared types, methods, fields and generics
 * dictionaries. MapType, MapMethod and MapField send each reference to a clone, to an existing
 * target type, or to an imported reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace PeakPacketReplay.WindowsPatch
{
    /// <summary>
    /// Holds the state of one merge. A second call to Merge throws at the collision check in
    /// DeclareType, because the clones from the first run are still registered in types.
    /// </summary>
    public sealed class CecilBridgeMerger
    {
        private readonly ModuleDefinition target;
        private readonly ModuleDefinition source;
        /// <summary>
        /// Keyed by full name, with nested types written as "Outer/Inner". It is built once from
        /// the target before any clone is added, so it holds only types that were already in the
        /// target.
        /// </summary>
        private readonly Dictionary<string, TypeDefinition> primaryTypes;
        /// <summary>
        /// Maps each source definition to its clone. Its Count is reported as CopiedTypes.
        /// </summary>
        private readonly Dictionary<TypeDefinition, TypeDefinition> types = new Dictionary<TypeDefinition, TypeDefinition>();
        private readonly Dictionary<MethodDefinition, MethodDefinition> methods = new Dictionary<MethodDefinition, MethodDefinition>();
        private readonly Dictionary<FieldDefinition, FieldDefinition> fields = new Dictionary<FieldDefinition, FieldDefinition>();
        /// <summary>
        /// Holds both type-level and method-level generic parameters, because MapType resolves
        /// either kind through this one map.
        /// </summary>
        private readonly Dictionary<GenericParameter, GenericParameter> generics = new Dictionary<GenericParameter, GenericParameter>();

        public CecilBridgeMerger(ModuleDefinition target, ModuleDefinition source)
        {
            this.target = target;
            this.source = source;
            // ToDictionary throws if two target types share a full name.
            primaryTypes = AllTypes(target.Types).ToDictionary(t => t.FullName, StringComparer.Ordinal);
        }

        public int CopiedTypes => types.Count;
        public int CopiedMethods => methods.Count;

        public void Merge()
        {
            // A source with resources, or with a <Module> type that has methods or fields such as
            // a module initializer, is rejected, since those members are never copied.
            if (source.Resources.Count != 0 || source.Types.Any(t => t.Name == "<Module>" && (t.Methods.Count != 0 || t.Fields.Count != 0))) throw new NotSupportedException("Bridge resources/module initializers are outside the verified merge contract.");
            // The source <Module> type is skipped because the target keeps its own.
            foreach (var type in source.Types.Where(t => t.Name != "<Module>")) DeclareType(type, null);
            // Members are declared only after every type clone exists, so field types and later
            // signatures can resolve to any clone.
            foreach (var pair in types) DeclareMembers(pair.Key, pair.Value);
            foreach (var pair in types) CompleteType(pair.Key, pair.Value);
            // Method bodies come last, when every type, field, method and generic parameter can
            // already be mapped.
            foreach (var pair in methods) CompleteMethod(pair.Key, pair.Value);
            // Throws if, after mapping, the target still references the source assembly by name.
            if (target.AssemblyReferences.Any(r => r.Name == source.Assembly.Name.Name)) throw new InvalidOperationException("Merged assembly retains a runtime bridge dependency.");
        }

        /// <summary>
        /// Walks depth-first in pre-order, parent before its nested types. For Outer containing
        /// Inner, it yields Outer and then Outer/Inner.
        /// </summary>
        public static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> values)
        {
            foreach (var value in values)
            {
                yield return value;
                foreach (var nested in AllTypes(value.NestedTypes)) yield return nested;
            }
        }

        private void DeclareType(TypeDefinition original, TypeDefinition parent)
        {
            // Only a top-level, non-public, compiler-generated "<PrivateImplementationDetails>" in
            // the empty namespace is renamed and moved into a namespace. This keeps it from
            // colliding with the target's own type of that name.
            bool generated = parent == null && original.Namespace.Length == 0 && original.Name == "<PrivateImplementationDetails>" && original.IsNotPublic && original.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute");
            string ns = generated ? "PeakPacketReplay.NativeRuntime" : original.Namespace;
            string name = generated ? "__ReplayImplementationDetails" : original.Name;
            // Matches Cecil's FullName format. Parent "A.B" with name "C" gives "A.B/C", and an
            // empty namespace with name "X" gives "X".
            string fullName = parent != null ? parent.FullName + "/" + name : ns.Length == 0 ? name : ns + "." + name;
            // Checks against both the target's original types and the clones made earlier in this
            // merge.
            if (primaryTypes.ContainsKey(fullName) || types.Values.Any(t => t.FullName == fullName)) throw new InvalidOperationException("Bridge type collides with original PUN: " + fullName);
            // ClassSize and PackingSize are copied so that explicit-layout types keep the same
            // size.
            var clone = new TypeDefinition(ns, name, original.Attributes) { ClassSize = original.ClassSize, PackingSize = original.PackingSize };
            // The clone is attached before recursing, so that parent.FullName is complete when
            // nested names are built.
            if (parent == null) target.Types.Add(clone); else parent.NestedTypes.Add(clone);
            types.Add(original, clone);
            foreach (var parameter in original.GenericParameters)
            {
                var copy = new GenericParameter(parameter.Name, clone) { Attributes = parameter.Attributes };
                clone.GenericParameters.Add(copy);
                // Registering the pair lets MapType send later uses of the original parameter to
                // the clone's parameter.
                generics.Add(parameter, copy);
            }
            foreach (var nested in original.NestedTypes) DeclareType(nested, clone);
        }

        private void DeclareMembers(TypeDefinition original, TypeDefinition clone)
        {
            foreach (var field in original.Fields)
            {
                // MapType can resolve any source type here, because DeclareType registered all of
                // them before this phase.
                var copy = new FieldDefinition(field.Name, field.Attributes, MapType(field.FieldType));
                if (field.HasConstant) copy.Constant = field.Constant;
                // The byte array is cloned, so the two modules do not share one buffer.
                if (field.InitialValue.Length != 0) copy.InitialValue = (byte[])field.InitialValue.Clone();
                if (field.HasLayoutInfo) copy.Offset = field.Offset;
                clone.Fields.Add(copy);
                fields.Add(field, copy);
            }
            foreach (var method in original.Methods)
            {
                if (method.IsPInvokeImpl) throw new NotSupportedException("Bridge PInvoke is outside the merge contract.");
                // Void is only a placeholder. CompleteMethod replaces it once method generic
                // parameters exist, because a return type may use them.
                var copy = new MethodDefinition(method.Name, method.Attributes, target.TypeSystem.Void)
                {
                    ImplAttributes = method.ImplAttributes,
                    CallingConvention = method.CallingConvention
                };
                clone.Methods.Add(copy);
                methods.Add(method, copy);
                foreach (var parameter in method.GenericParameters)
                {
                    var genericCopy = new GenericParameter(parameter.Name, copy) { Attributes = parameter.Attributes };
                    copy.GenericParameters.Add(genericCopy);
                    generics.Add(parameter, genericCopy);
                }
            }
        }

        /// <summary>
        /// Runs after every member shell exists, since accessors and attribute constructors are
        /// looked up in methods.
        /// </summary>
        private void CompleteType(TypeDefinition original, TypeDefinition clone)
        {
            if (original.BaseType != null) clone.BaseType = MapType(original.BaseType);
            foreach (var implementation in original.Interfaces) clone.Interfaces.Add(new InterfaceImplementation(MapType(implementation.InterfaceType)));
            // Constraints are copied here rather than in DeclareType, because a constraint may
            // name a type or generic parameter that is declared later.
            CopyConstraints(original.GenericParameters);
            CopyAttributes(original.CustomAttributes, clone.CustomAttributes);
            foreach (var property in original.Properties)
            {
                var copy = new PropertyDefinition(property.Name, property.Attributes, MapType(property.PropertyType));
                // Accessors belong to the same source type, so DeclareMembers has already
                // registered them, and the indexer lookup finds them.
                if (property.GetMethod != null) copy.GetMethod = methods[property.GetMethod];
                if (property.SetMethod != null) copy.SetMethod = methods[property.SetMethod];
                foreach (var parameter in property.Parameters) copy.Parameters.Add(Parameter(parameter));
                CopyAttributes(property.CustomAttributes, copy.CustomAttributes);
                clone.Properties.Add(copy);
            }
            foreach (var evt in original.Events)
            {
                var copy = new EventDefinition(evt.Name, evt.Attributes, MapType(evt.EventType));
                if (evt.AddMethod != null) copy.AddMethod = methods[evt.AddMethod];
                if (evt.RemoveMethod != null) copy.RemoveMethod = methods[evt.RemoveMethod];
                if (evt.InvokeMethod != null) copy.InvokeMethod = methods[evt.InvokeMethod];
                CopyAttributes(evt.CustomAttributes, copy.CustomAttributes);
                clone.Events.Add(copy);
            }
            // Field attributes wait until this phase because their constructors go through
            // MapMethod, which needs the method shells.
            foreach (var field in original.Fields) CopyAttributes(field.CustomAttributes, fields[field].CustomAttributes);
        }

        private void CompleteMethod(MethodDefinition original, MethodDefinition clone)
        {
            clone.ReturnType = MapType(original.ReturnType);
            // Parameters are added in the original order, so index-based operands in the body line
            // up.
            foreach (var parameter in original.Parameters) clone.Parameters.Add(Parameter(parameter));
            CopyConstraints(original.GenericParameters);
            foreach (var reference in original.Overrides) clone.Overrides.Add(MapMethod(reference));
            CopyAttributes(original.CustomAttributes, clone.CustomAttributes);
            // Methods without a body, such as abstract ones, stop once the signature and
            // attributes are done.
            if (!original.HasBody) return;

            clone.Body = new MethodBody(clone) { InitLocals = original.Body.InitLocals, MaxStackSize = original.Body.MaxStackSize };
            var variables = new Dictionary<VariableDefinition, VariableDefinition>();
            foreach (var variable in original.Body.Variables)
            {
                var copy = new VariableDefinition(MapType(variable.VariableType));
                clone.Body.Variables.Add(copy);
                variables.Add(variable, copy);
            }
            var instructions = new Dictionary<Instruction, Instruction>();
            // Returns null for null, because a handler may have no FilterStart or other boundary.
            Instruction MapInstruction(Instruction value) => value == null ? null : instructions[value];
            foreach (var instruction in original.Body.Instructions)
            {
                // The first pass creates a placeholder per instruction, with the original opcode,
                // so that forward branch targets exist before operands are set.
                var copy = Instruction.Create(OpCodes.Nop);
                copy.OpCode = instruction.OpCode;
                clone.Body.Instructions.Add(copy);
                instructions.Add(instruction, copy);
            }
            foreach (var instruction in original.Body.Instructions)
            {
                object value = instruction.Operand;
                var copy = instructions[instruction];
                // Operands that match no case, such as numbers and strings, are kept as they are.
                switch (value)
                {
                    // Branch targets and switch tables are redirected to the cloned instructions.
                    case Instruction i: value = instructions[i]; break;
                    case Instruction[] i: value = i.Select(x => instructions[x]).ToArray(); break;
                    case TypeReference r: value = MapType(r); break;
                    case MethodReference r: value = MapMethod(r); break;
                    case FieldReference r: value = MapField(r); break;
                    case VariableDefinition r: value = variables[r]; break;
                    // Cecil gives the implicit this parameter index -1. Other parameters take the
                    // same position in clone.Parameters.
                    case ParameterDefinition r: value = r.Index < 0 ? clone.Body.ThisParameter : clone.Parameters[r.Index]; break;
                    case CallSite r: value = MapCallSite(r); break;
                }
                copy.Operand = value;
            }
            foreach (var handler in original.Body.ExceptionHandlers)
            {
                // Handler boundaries and catch types are remapped, so the protected regions cover
                // the cloned instructions.
                clone.Body.ExceptionHandlers.Add(new ExceptionHandler(handler.HandlerType)
                {
                    CatchType = handler.CatchType == null ? null : MapType(handler.CatchType),
                    TryStart = MapInstruction(handler.TryStart),
                    TryEnd = MapInstruction(handler.TryEnd),
                    HandlerStart = MapInstruction(handler.HandlerStart),
                    HandlerEnd = MapInstruction(handler.HandlerEnd),
                    FilterStart = MapInstruction(handler.FilterStart)
                });
            }
        }

        /// <summary>
        /// Rebuilds a parameter with a mapped type, its default constant and its attributes. It is
        /// shared by method signatures, indexer properties and call sites.
        /// </summary>
        private ParameterDefinition Parameter(ParameterDefinition value)
        {
            var copy = new ParameterDefinition(value.Name, value.Attributes, MapType(value.ParameterType));
            if (value.HasConstant) copy.Constant = value.Constant;
            CopyAttributes(value.CustomAttributes, copy.CustomAttributes);
            return copy;
        }

        /// <summary>
        /// Each parameter must already be in generics, or the indexer throws.
        /// </summary>
        private void CopyConstraints(IEnumerable<GenericParameter> parameters)
        {
            foreach (var parameter in parameters)
                foreach (var constraint in parameter.Constraints)
                    generics[parameter].Constraints.Add(new GenericParameterConstraint(MapType(constraint.ConstraintType)));
        }

        /// <summary>
        /// Composite types are rebuilt recursively and cloned definitions are returned directly.
        /// References scoped to the source are resolved to clones by full name, and references
        /// scoped to the target are resolved to its existing types. All others are imported.
        /// </summary>
        private TypeReference MapType(TypeReference original)
        {
            switch (original)
            {
                // A parameter that is not registered, such as one created for a MethodReference in
                // MapMethod, is returned unchanged.
                case GenericParameter r: return generics.TryGetValue(r, out var p) ? p : r;
                case GenericInstanceType r:
                    var instance = new GenericInstanceType(MapType(r.ElementType));
                    foreach (var argument in r.GenericArguments) instance.GenericArguments.Add(MapType(argument));
                    return instance;
                case ArrayType r:
                    var array = new ArrayType(MapType(r.ElementType), r.Rank);
                    // The rank constructor already creates that many dimensions, so only their
                    // bounds are overwritten.
                    for (int i = 0; i < r.Dimensions.Count; ++i) array.Dimensions[i] = new ArrayDimension(r.Dimensions[i].LowerBound, r.Dimensions[i].UpperBound);
                    return array;
                case ByReferenceType r: return new ByReferenceType(MapType(r.ElementType));
                case PointerType r: return new PointerType(MapType(r.ElementType));
                case PinnedType r: return new PinnedType(MapType(r.ElementType));
                case RequiredModifierType r: return new RequiredModifierType(MapType(r.ModifierType), MapType(r.ElementType));
                case OptionalModifierType r: return new OptionalModifierType(MapType(r.ModifierType), MapType(r.ElementType));
                case TypeDefinition r when types.TryGetValue(r, out var copy): return copy;
            }
            // A scope matches by assembly name or by module name.
            if (original.Scope.Name == source.Assembly.Name.Name || original.Scope.Name == source.Name)
            {
                var copy = source.GetType(original.FullName);
                // Throws if the name does not resolve in the source, or resolves to a type that
                // was not cloned.
                if (copy == null || !types.TryGetValue(copy, out var mapped)) throw new InvalidOperationException("Missing merged type: " + original.FullName);
                return mapped;
            }
            if (original.Scope.Name == target.Assembly.Name.Name || original.Scope.Name == target.Name)
            {
                if (!primaryTypes.TryGetValue(original.FullName, out var type)) throw new InvalidOperationException("Missing original PUN type: " + original.FullName);
                return type;
            }
            // Anything from a third assembly becomes an import into the target.
            return target.ImportReference(original);
        }

        /// <summary>
        /// Generic instances are rebuilt around a mapped element method. Cloned definitions map
        /// directly, and otherwise an existing method on the mapped declaring type is reused or a
        /// new reference is built.
        /// </summary>
        private MethodReference MapMethod(MethodReference original)
        {
            if (original is GenericInstanceMethod generic)
            {
                var instance = new GenericInstanceMethod(MapMethod(generic.ElementMethod));
                foreach (var argument in generic.GenericArguments) instance.GenericArguments.Add(MapType(argument));
                return instance;
            }
            if (original is MethodDefinition definition && methods.TryGetValue(definition, out var merged)) return merged;
            var type = MapType(original.DeclaringType);
            // When the declaring type is a generic instance, lookup is skipped and a fresh
            // reference is always built.
            if (!(type is GenericInstanceType))
            {
                if (type is TypeDefinition declaringType)
                {
                    // An existing definition is reused when its name, parameter count, generic
                    // parameter count, return type full name and parameter type full names all
                    // match.
                    var existing = declaringType.Methods.Where(m => m.Name == original.Name && m.Parameters.Count == original.Parameters.Count && m.GenericParameters.Count == original.GenericParameters.Count && m.ReturnType.FullName == original.ReturnType.FullName)
                        .FirstOrDefault(m => m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(original.Parameters.Select(p => p.ParameterType.FullName)));
                    if (existing != null) return existing;
                }
            }
            // Used for imported or generic-instance declaring types, and when no existing method
            // matches.
            var reference = new MethodReference(original.Name, MapType(original.ReturnType), type)
            {
                HasThis = original.HasThis,
                ExplicitThis = original.ExplicitThis,
                CallingConvention = original.CallingConvention
            };
            // New generic parameters are owned by the reference. Since they are not in generics,
            // MapType leaves them as they are.
            foreach (var parameter in original.GenericParameters) reference.GenericParameters.Add(new GenericParameter(parameter.Name, reference));
            foreach (var parameter in original.Parameters) reference.Parameters.Add(new ParameterDefinition(MapType(parameter.ParameterType)));
            return reference;
        }

        /// <summary>
        /// Fields on a target-side definition are matched by name only, unlike methods.
        /// </summary>
        private FieldReference MapField(FieldReference original)
        {
            if (original is FieldDefinition definition && fields.TryGetValue(definition, out var merged)) return merged;
            var type = MapType(original.DeclaringType);
            if (type is TypeDefinition declaringType)
            {
                var existing = declaringType.Fields.FirstOrDefault(f => f.Name == original.Name);
                if (existing != null) return existing;
            }
            return new FieldReference(original.Name, MapType(original.FieldType), type);
        }

        /// <summary>
        /// Rebuilds a calli signature with mapped return and parameter types.
        /// </summary>
        private CallSite MapCallSite(CallSite value)
        {
            var copy = new CallSite(MapType(value.ReturnType)) { HasThis = value.HasThis, ExplicitThis = value.ExplicitThis, CallingConvention = value.CallingConvention };
            foreach (var parameter in value.Parameters) copy.Parameters.Add(Parameter(parameter));
            return copy;
        }

        /// <summary>
        /// Each constructor, positional argument and named field or property argument is mapped, so
        /// attributes point at clones or imports.
        /// </summary>
        private void CopyAttributes(IEnumerable<CustomAttribute> sourceAttributes, Mono.Collections.Generic.Collection<CustomAttribute> targetAttributes)
        {
            foreach (var attribute in sourceAttributes)
            {
                var copy = new CustomAttribute(MapMethod(attribute.Constructor));
                foreach (var argument in attribute.ConstructorArguments) copy.ConstructorArguments.Add(AttributeArgument(argument));
                foreach (var field in attribute.Fields) copy.Fields.Add(new CustomAttributeNamedArgument(field.Name, AttributeArgument(field.Argument)));
                foreach (var property in attribute.Properties) copy.Properties.Add(new CustomAttributeNamedArgument(property.Name, AttributeArgument(property.Argument)));
                targetAttributes.Add(copy);
            }
        }

        /// <summary>
        /// Type-valued arguments and nested argument arrays are mapped recursively, and so is the
        /// argument's declared type.
        /// </summary>
        private CustomAttributeArgument AttributeArgument(CustomAttributeArgument argument)
        {
            object value = argument.Value;
            if (value is TypeReference type) value = MapType(type);
            else if (value is CustomAttributeArgument[] values) value = values.Select(AttributeArgument).ToArray();
            return new CustomAttributeArgument(MapType(argument.Type), value);
        }
    }
}
