/*
 * Computes a 64-bit FNV-1a hash over a list of methods: each method's name, its locals, its
 * exception clauses and every IL instruction with its operand. Metadata tokens are resolved to
 * readable member and type names, so the hash follows what the code references rather than token
 * numbers. Opcode lookup tables are built from the OpCodes class on first use and reused
 * afterwards. An unknown opcode or operand type throws instead of giving a partial hash.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace PlanetFreeze.Render
{
    // Fingerprint of the game code render-trim is written against: the IL of the patched methods plus
    // the member names they call into, FNV-1a.
    public static class IlFingerprint
    {
        /// <summary>
        /// Standard 64-bit FNV-1a offset basis and prime.
        /// </summary>
        const ulong Offset = 14695981039346656037UL;
        const ulong Prime = 1099511628211UL;

        /// <summary>
        /// Methods are folded in the order given, so reordering them changes the hash; with no
        /// methods the result is the offset basis.
        /// </summary>
        public static ulong Of(params MethodBase[] methods)
        {
            ulong h = Offset;
            foreach (var m in methods) Add(ref h, m);
            return h;
        }

        /// <summary>
        /// oneByteOps is indexed by a single-byte opcode, twoByteOps by the byte after the 0xFE prefix; unfilled
        /// slots hold a default OpCode whose Name is null.
        /// </summary>
        static OpCode[] oneByteOps, twoByteOps;

        static void Tables()
        {
            if (oneByteOps != null) return;
            var a = new OpCode?[256];
            var b = new OpCode?[256];
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                if (f.FieldType != typeof(OpCode)) continue;
                var oc = (OpCode)f.GetValue(null);
                // A two-byte opcode's Value is its 0xFE-prefixed short, e.g. ceq is 0xFE01, so
                // masking to the low byte files it as twoByteOps[0x01].
                var v = (ushort)oc.Value;
                if (oc.Size == 1) a[v] = oc;
                else b[v & 0xFF] = oc;
            }
            var t1 = new OpCode[256];
            var t2 = new OpCode[256];
            for (int i = 0; i < 256; i++)
            {
                t1[i] = a[i] ?? default(OpCode);
                t2[i] = b[i] ?? default(OpCode);
            }
            // Both tables are filled before they are published, twoByteOps before oneByteOps, so the
            // oneByteOps != null check only passes once both are complete.
            twoByteOps = t2;
            oneByteOps = t1;
        }

        static void Add(ref ulong h, MethodBase m)
        {
            Tables();
            Add(ref h, MemberName(m));
            var body = m.GetMethodBody();
            // Methods without an IL body, such as abstract or extern ones, get a marker so they
            // don't hash like an empty body.
            if (body == null) { Add(ref h, "<no body>"); return; }
            Add(ref h, body.InitLocals ? 1 : 0);
            foreach (var l in body.LocalVariables) { Add(ref h, TypeName(l.LocalType)); Add(ref h, l.IsPinned ? 1 : 0); }
            foreach (var ex in body.ExceptionHandlingClauses)
            {
                Add(ref h, (int)ex.Flags); Add(ref h, ex.TryOffset); Add(ref h, ex.TryLength);
                Add(ref h, ex.HandlerOffset); Add(ref h, ex.HandlerLength);
                // Flags 0 is a typed catch, the only kind with a CatchType; filter clauses add
                // their filter offset, while finally and fault clauses hash only their offsets.
                if ((int)ex.Flags == 0) Add(ref h, TypeName(ex.CatchType));
                else if (ex.Flags == ExceptionHandlingClauseOptions.Filter) Add(ref h, ex.FilterOffset);
            }
            var module = m.Module;
            // The generic arguments of the type and method let ResolveMember resolve tokens that
            // refer to generic parameters.
            var gt = m.DeclaringType != null && m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
            var gm = m.IsGenericMethod ? m.GetGenericArguments() : null;
            var il = body.GetILAsByteArray();
            for (int i = 0; i < il.Length;)
            {
                var b0 = il[i++];
                // A 0xFE byte is a prefix: the next byte indexes the two-byte table.
                var oc = b0 == 0xfe ? twoByteOps[il[i++]] : oneByteOps[b0];
                if (oc.Name == null) throw new InvalidOperationException("unknown opcode 0x" + b0.ToString("X2") + " at IL_" + (i - 1).ToString("X4") + " in " + m.Name);
                Add(ref h, oc.Name);
                switch (oc.OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        Add(ref h, il[i]); i += 1; break;
                    case OperandType.InlineVar:
                        Add(ref h, il[i]); Add(ref h, il[i + 1]); i += 2; break;
                    case OperandType.InlineBrTarget:
                    case OperandType.InlineI:
                    case OperandType.ShortInlineR:
                        // ShortInlineR is a 4-byte float, so it is hashed by its raw bits like an
                        // int.
                        Add(ref h, BitConverter.ToInt32(il, i)); i += 4; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        // Eight-byte operands are hashed as two 32-bit halves.
                        Add(ref h, BitConverter.ToInt32(il, i)); Add(ref h, BitConverter.ToInt32(il, i + 4)); i += 8; break;
                    case OperandType.InlineString:
                        // The "S:" prefix keeps a literal from hashing like a member name, which
                        // always starts with T:, F:, M: or a member type.
                        Add(ref h, "S:" + module.ResolveString(BitConverter.ToInt32(il, i))); i += 4; break;
                    case OperandType.InlineSig:
                        foreach (var s in module.ResolveSignature(BitConverter.ToInt32(il, i))) Add(ref h, s);
                        i += 4; break;
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // Hashing the resolved name means the hash changes only when the
                        // referenced member itself differs.
                        Add(ref h, MemberName(module.ResolveMember(BitConverter.ToInt32(il, i), gt, gm))); i += 4; break;
                    case OperandType.InlineSwitch:
                    {
                        // A switch carries a count and then that many 4-byte targets; with n = 3
                        // the operand takes 4 + 12 bytes.
                        int n = BitConverter.ToInt32(il, i); i += 4; Add(ref h, n);
                        for (int k = 0; k < n; k++) { Add(ref h, BitConverter.ToInt32(il, i)); i += 4; }
                        break;
                    }
                    default:
                        // Anything new must be consciously added here rather than skipped by guesswork.
                        throw new InvalidOperationException("operand type " + oc.OperandType + " not handled");
                }
            }
        }

        /// <summary>
        /// Produces text such as "M:Ns.Type::Name(System.Int32):System.Void", used both for called
        /// members and for each hashed method itself.
        /// </summary>
        public static string MemberName(MemberInfo mi)
        {
            if (mi == null) return "null";
            if (mi is Type t) return "T:" + TypeName(t);
            if (mi is FieldInfo f) return "F:" + TypeName(f.DeclaringType) + "::" + f.Name + ":" + TypeName(f.FieldType);
            if (mi is MethodBase mb)
            {
                var sb = new StringBuilder("M:").Append(TypeName(mb.DeclaringType)).Append("::").Append(mb.Name);
                // A generic method's type arguments go in angle brackets after its name.
                if (mb.IsGenericMethod) { sb.Append('<'); var ga = mb.GetGenericArguments(); for (int i = 0; i < ga.Length; i++) { if (i > 0) sb.Append(','); sb.Append(TypeName(ga[i])); } sb.Append('>'); }
                sb.Append('(');
                var ps = mb.GetParameters();
                for (int i = 0; i < ps.Length; i++) { if (i > 0) sb.Append(','); sb.Append(TypeName(ps[i].ParameterType)); }
                sb.Append(')');
                // The return type is part of the method's identity.
                if (mb is MethodInfo method) sb.Append(':').Append(TypeName(method.ReturnType));
                return sb.ToString();
            }
            // Other members, such as properties or events, fall back to their member type,
            // declaring type and name.
            return mi.MemberType + ":" + TypeName(mi.DeclaringType) + "::" + mi.Name;
        }

        public static string TypeName(Type t)
        {
            if (t == null) return "null";
            if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
            if (t.IsPointer) return TypeName(t.GetElementType()) + "*";
            // An array of rank r gets r - 1 commas, so a two-dimensional int array becomes
            // "System.Int32[,]".
            if (t.IsArray) return TypeName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsGenericParameter) return "!" + t.GenericParameterPosition;
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
            {
                var sb = new StringBuilder(TypeName(t.GetGenericTypeDefinition())).Append('<');
                var ga = t.GetGenericArguments();
                for (int i = 0; i < ga.Length; i++) { if (i > 0) sb.Append(','); sb.Append(TypeName(ga[i])); }
                return sb.Append('>').ToString();
            }
            // Nested types join their declaring type with '+'.
            if (t.IsNested) return TypeName(t.DeclaringType) + "+" + t.Name;
            return string.IsNullOrEmpty(t.Namespace) ? t.Name : t.Namespace + "." + t.Name;
        }

        static void Add(ref ulong h, byte b) { h = (h ^ b) * Prime; }

        /// <summary>
        /// An int is hashed as four bytes, lowest first.
        /// </summary>
        static void Add(ref ulong h, int v) { Add(ref h, (byte)v); Add(ref h, (byte)(v >> 8)); Add(ref h, (byte)(v >> 16)); Add(ref h, (byte)(v >> 24)); }

        static void Add(ref ulong h, string s)
        {
            // Each char is hashed as its low byte, then its high byte, so non-ASCII text counts in
            // full.
            foreach (char c in s) { Add(ref h, (byte)c); Add(ref h, (byte)(c >> 8)); }
            Add(ref h, (byte)0xFF);// Terminator so concatenation can't collide, e.g. "ab"+"c" vs "a"+"bc"
        }
    }
}
