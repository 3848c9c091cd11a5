using System;
using System.Reflection;

namespace Brateria.Shared
{
    /// <summary>
    /// Hand-built (type, name, signature) descriptions of game members,
    /// resolved by reflection on demand, so a missing or changed member is
    /// reported as "not found" instead of throwing.
    /// </summary>
    abstract class GameMember
    {
        /// <summary>
        /// Instance and static together, so one descriptor finds the member either way.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                                        | BindingFlags.Instance | BindingFlags.Static;

        internal readonly Type Type;
        internal readonly string Name;

        protected GameMember(Type type, string name)
        {
            Type = type;
            Name = name;
        }

        /// <summary>
        /// Lets callers resolve methods, fields and properties the same way.
        /// </summary>
        internal abstract MemberInfo FindMember();

        /// Finds a type nested inside another by name, public or not.
        internal static Type Nested(Type outer, string name) =>
            outer.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Type may be null, for example when it came from a failed Nested lookup, so descriptors
        /// stay printable in log lines.
        /// </summary>
        public override string ToString() =>
            (Type != null ? Type.Name : "<missing type>") + "." + Name;
    }

    /// For HookUtil.Add.
    ///
    /// Always pass the declaring type and an argument list: Type.GetMethod(name)
    /// throws AmbiguousMatchException for a game method that has several
    /// overloads unless it is narrowed by a signature.
    sealed class GameMethod : GameMember
    {
        internal readonly Type[] Args;

        internal GameMethod(Type type, string name, params Type[] args)
            : base(type, name) => Args = args;

        internal MethodInfo Find()
        {
            try
            {
                // A null Type gives null without throwing. Args must match the parameter types
                // exactly.
                return Type?.GetMethod(Name, Any, null, Args, null);
            }
            catch (Exception)
            {
                // Missing member, ambiguous overload set, or a type the
                // runtime cannot load yet. Report "not found" and let the
                // caller skip the feature.
                return null;
            }
        }

        internal override MemberInfo FindMember() => Find();
    }

    sealed class GameField : GameMember
    {
        internal GameField(Type type, string name) : base(type, name) { }

        internal FieldInfo Find()
        {
            // Fields cannot be overloaded, so the name alone is enough.
            try { return Type?.GetField(Name, Any); } catch (Exception) { return null; }
        }

        internal override MemberInfo FindMember() => Find();
    }

    sealed class GameProperty : GameMember
    {
        internal GameProperty(Type type, string name) : base(type, name) { }

        internal PropertyInfo Find()
        {
            // By name only; a name shared by several properties throws AmbiguousMatchException,
            // which becomes null.
            try { return Type?.GetProperty(Name, Any); } catch (Exception) { return null; }
        }

        internal override MemberInfo FindMember() => Find();
    }
}
