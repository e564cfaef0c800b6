/*
 * Stands in for a message control that lives in the agent process. Dynamic member reads, writes
 * and calls, and SetText, are checked against ControlType by reflection. Their arguments are
 * converted to the declared parameter types and paired with the parameter names. Each resulting
 * RemoteCommand carries the Guid of the command given at construction and goes out through a new
 * MessageAgentClient on the original client's endpoint. A name that fits no member, or arguments
 * that fit more than one overload, make the call fail before anything is sent; Close is sent by
 * name without these checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Reflection;
using System.Threading;

namespace ShowMessage
{
    /// <summary>
    /// リモートのメッセージコントロールに対してコマンド操作を行います。
    /// </summary>
    public class RemoteDynamicMessageControl : DynamicObject, IMessageControl
    {
        /// <summary>
        /// 実行元MessageAgentClient
        /// </summary>
        private MessageAgentClient Client;

        /// <summary>
        /// 操作対象のコントロールの型
        /// </summary>
        private Type ControlType;

        /// <summary>
        /// キャンセルソース
        /// </summary>
        private CancellationTokenSource CancelSource;

        /// <summary>
        /// リモート処理用のコマンド
        /// </summary>
        private RemoteCommand Command;

        /// <summary>
        /// キーの出力や値を代入して、テキスト表示の内容を設定します。
        /// </summary>
        public void SetText(string text, params object[] args)
        {
            // The text and its arguments form one argument list, so SetText("{0}%", 50) looks for
            // a SetText on the control type that can bind ("{0}%", 50).
            List<object> values = new List<object>();

            values.Add(text);
            // A null args array adds nothing, so SetText(text, null) sends the text alone.
            if (args != null)
            {
                values.AddRange(args);
            }

            // SetText(string text)を呼び出す
            object Result = null;
            // The dummy binder lets TryInvokeMember be called directly, outside a dynamic call
            // site. A failure to find, bind or send surfaces here as MethodInvocationException.
            if (!TryInvokeMember(new DummyInvokeMemberBinder("SetText", values.ToArray()), values.ToArray(), out Result))
            {
                throw new MethodInvocationException();
            }
        }

        /// <summary>
        /// テキスト表示の内容を設定します。
        /// </summary>
        public void SetText(string text)
        {
            // Bound through the control's type, so that its optional parameters are sent too.
            SetText(text, null);
        }

        /// <summary>
        /// 表示を行っているコントロールを閉じます。
        /// </summary>
        public void Close()
        {
            // No reflection check and no parameters are used here; whatever the remote call
            // returns is ignored.
            InvokeControlCommand("Close", null);
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public RemoteDynamicMessageControl(MessageAgentClient client, Type controlType, RemoteCommand command, CancellationTokenSource cancelSource)
        {
            // The client is kept only for its endpoint address and binding, because every call
            // opens its own client to that address.
            this.Client = client;
            this.ControlType = controlType;
            this.Command = command;
            this.CancelSource = cancelSource;
        }

        /// <summary>
        /// <see cref="object"/>に対して同名かつ<paramref name="args"/>と最も一致する<see cref="MemberInfo"/>を返します。
        /// </summary>
        private static MemberInfo[] FindMember(object obj, string name, object[] args = null)
        {
            if (obj == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Works like the Type overload below, but on the runtime type of the given object.
            MemberInfo[] Members = Array.FindAll(GetMembers(obj), member => member.Name.Equals(name, StringComparison.Ordinal));

            // 引数の数以上のパラメータを持つメソッド
            if (Members.Length > 1 && args != null)
            {
                Members = Array.FindAll(Members, member => member is MethodInfo && ((MethodInfo)member).GetParameters().Length >= args.Length);
            }

            // 引数の数が一致するメソッド
            if (Members.Length > 1 && args != null)
            {
                MemberInfo[] Methods = Array.FindAll(Members, member => member is MethodInfo && ((MethodInfo)member).GetParameters().Length == args.Length);
                if (Methods.Length != 0)
                {
                    Members = Methods;
                }
            }

            // 引数の型に対応したメソッドのみに絞り込む
            if (Members.Length > 1 && args != null)
            {
                MemberInfo[] Methods = Array.FindAll(Members, member => member is MethodInfo && Array.TrueForAll(((MethodInfo)member).GetParameters(), parameter =>
                    parameter.Position < args.Length && (args[parameter.Position] == null || args[parameter.Position].GetType().Equals(parameter.ParameterType))
                ));
                if (Methods.Length != 0)
                {
                    Members = Methods;
                }
            }

            // 同名のメンバーに絞り込む
            if (Members.Length > 1)
            {
                MemberInfo[] Properties = Array.FindAll(Members, member => member.Name.Equals(name, StringComparison.Ordinal));
                if (Properties.Length != 0)
                {
                    Members = Properties;
                }
            }
            return Members;
        }

        /// <summary>
        /// <see cref="object"/>から<see cref="MemberInfo"/>を取得します。
        /// </summary>
        private static MemberInfo[] GetMembers(object obj)
        {
            if (obj == null)
            {
                return new MemberInfo[0];
            }
            return obj.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// <see cref="Type"/>に対して同名かつ<paramref name="args"/>と最も一致する<see cref="MemberInfo"/>を返します。
        /// </summary>
        private static MemberInfo[] FindMember(Type type, string name, object[] args = null)
        {
            // A null type or an empty name gives null rather than an empty array. The Length or
            // foreach that follows in TryGetMember, TrySetMember and TryInvokeMember then throws,
            // and each of them catches it and returns false.
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Matching is exact and case-sensitive, and properties, fields and methods of that
            // name are all kept. A lone match skips every narrowing step below, even if it cannot
            // take the arguments; TryBindParameters decides that later.
            MemberInfo[] Members = Array.FindAll(GetMembers(type), member => member.Name.Equals(name, StringComparison.Ordinal));

            // 引数の数以上のパラメータを持つメソッド
            if (Members.Length > 1 && args != null)
            {
                // With several candidates, non-methods are dropped, along with methods that have
                // fewer parameters than there are arguments. For args ("a", 5), SetText(string)
                // goes, while SetText(string, int) and SetText(string, int, bool) stay.
                Members = Array.FindAll(Members, member => member is MethodInfo && ((MethodInfo)member).GetParameters().Length >= args.Length);
            }

            // 引数の数が一致するメソッド
            if (Members.Length > 1 && args != null)
            {
                // Methods whose parameter count equals the argument count win when any exist,
                // leaving only SetText(string, int) in the example. If none match exactly, the
                // longer methods stay and rely on optional parameters.
                MemberInfo[] Methods = Array.FindAll(Members, member => member is MethodInfo && ((MethodInfo)member).GetParameters().Length == args.Length);
                if (Methods.Length != 0)
                {
                    Members = Methods;
                }
            }

            // 引数の型に対応したメソッドのみに絞り込む
            if (Members.Length > 1 && args != null)
            {
                // A method is preferred when each parameter has an argument that is null or of
                // exactly that type, without conversion. A parameter beyond the argument count
                // fails this test, and if no method passes, the set is kept unchanged.
                MemberInfo[] Methods = Array.FindAll(Members, member => member is MethodInfo && Array.TrueForAll(((MethodInfo)member).GetParameters(), parameter =>
                    parameter.Position < args.Length && (args[parameter.Position] == null || args[parameter.Position].GetType().Equals(parameter.ParameterType))
                ));
                if (Methods.Length != 0)
                {
                    Members = Methods;
                }
            }

            // 同名のメンバーに絞り込む
            if (Members.Length > 1)
            {
                MemberInfo[] Properties = Array.FindAll(Members, member => member.Name.Equals(name, StringComparison.Ordinal));
                if (Properties.Length != 0)
                {
                    Members = Properties;
                }
            }
            return Members;
        }


        /// <summary>
        /// <see cref="Type"/>から<see cref="MemberInfo"/>を取得します。
        /// </summary>
        private static MemberInfo[] GetMembers(Type type)
        {
            if (type == null)
            {
                return new MemberInfo[0];
            }
            // Only public instance members are listed, so static members cannot be reached. The
            // list also includes accessor methods, such as get_Text for a property named Text.
            return type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// パラメータの型チェックを行い, 一致していれば<paramref name="bound"/>に値を出力して<c>true</c>を返します。
        /// </summary>
        private static bool TryBindParameters(MethodInfo method, InvokeMemberBinder binder, object[] args, out object[] bound)
        {
            // On every failure path bound stays an empty array, not null.
            bound = new object[0];

            if (method == null)
            {
                return false;
            }

            if (args == null)
            {
                args = new object[0];
            }

            ParameterInfo[] Parameters = method.GetParameters();

            // A method without parameters binds only a call without arguments; a call with more
            // arguments than parameters never binds.
            if (Parameters.Length == 0)
            {
                return args.Length == 0;
            }
            else if (args.Length > Parameters.Length)
            {
                return false;
            }

            try
            {
                object[] BoundValues = new object[Parameters.Length];
                foreach (ParameterInfo Parameter in Parameters)
                {
                    if (Parameter.Position < args.Length)
                    {
                        object Value = args[Parameter.Position];
                        if (Value is PSObject)
                        {
                            // Wrappers are removed before the type checks, so a PSObject around an
                            // int is matched as an int.
                            Value = ((PSObject)Value).BaseObject;
                        }

                        if (Value == null)
                        {
                            // A null for a value-type parameter becomes that type's default, such
                            // as 0 for int; for reference types null is kept.
                            if (Parameter.ParameterType.IsValueType)
                            {
                                Value = Activator.CreateInstance(Parameter.ParameterType);
                            }
                        }
                        else if (!Parameter.ParameterType.IsAssignableFrom(Value.GetType()))
                        {
                            // A value that does not fit is converted first by its own type's
                            // converter, then by the parameter type's converter. For the string
                            // "5" and an int parameter, the string converter cannot produce int,
                            // but Int32Converter can read the string, giving 5.
                            TypeConverter TypeConverter = TypeDescriptor.GetConverter(Value);
                            if (!TypeConverter.CanConvertTo(Parameter.ParameterType))
                            {
                                TypeConverter = TypeDescriptor.GetConverter(Parameter.ParameterType);
                                if (TypeConverter.CanConvertFrom(Value.GetType()))
                                {
                                    Value = TypeConverter.ConvertFrom(Value);
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                Value = TypeConverter.ConvertTo(Value, Parameter.ParameterType);
                            }
                        }

                        BoundValues[Parameter.Position] = Value;
                    }
                    else if (Parameter.IsOptional)
                    {
                        // Parameters past the last argument take their declared default when
                        // optional; a required one there makes the binding fail.
                        BoundValues[Parameter.Position] = Parameter.DefaultValue;
                    }
                    else
                    {
                        return false;
                    }
                }

                bound = BoundValues;
                return true;
            }
            catch
            {

            }

            // Reached only when a conversion threw; the exception is discarded and the method
            // reports no match.
            return false;
        }

        /// <summary>
        /// パラメータの型チェックを行い, 一致していれば<paramref name="bound"/>に値を出力して<c>true</c>を返します。
        /// </summary>
        private static bool TryBindParameters(MethodInfo method, InvokeMemberBinder binder, object[] args, out Tuple<string, object>[] bound)
        {
            // Follows the same rules as the overload above, but pairs each bound value with its
            // parameter name for the RemoteCommand.
            bound = new Tuple<string, object>[0];

            if (method == null)
            {
                return false;
            }

            if (args == null)
            {
                args = new object[0];
            }

            ParameterInfo[] Parameters = method.GetParameters();

            if (Parameters.Length == 0)
            {
                return args.Length == 0;
            }
            else if (args.Length > Parameters.Length)
            {
                return false;
            }

            try
            {
                Tuple<string, object>[] BoundValues = new Tuple<string, object>[Parameters.Length];
                foreach (ParameterInfo Parameter in Parameters)
                {
                    if (Parameter.Position < args.Length)
                    {
                        object Value = args[Parameter.Position];
                        if (Value is PSObject)
                        {
                            Value = ((PSObject)Value).BaseObject;
                        }

                        if (Value == null)
                        {
                            if (Parameter.ParameterType.IsValueType)
                            {
                                Value = Activator.CreateInstance(Parameter.ParameterType);
                            }
                        }
                        else if (!Parameter.ParameterType.IsAssignableFrom(Value.GetType()))
                        {
                            TypeConverter TypeConverter = TypeDescriptor.GetConverter(Value);
                            if (!TypeConverter.CanConvertTo(Parameter.ParameterType))
                            {
                                TypeConverter = TypeDescriptor.GetConverter(Parameter.ParameterType);
                                if (TypeConverter.CanConvertFrom(Value.GetType()))
                                {
                                    Value = TypeConverter.ConvertFrom(Value);
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                Value = TypeConverter.ConvertTo(Value, Parameter.ParameterType);
                            }
                        }

                        // For SetText(string text, int size = 10) and args ("a"), the result is
                        // ("text", "a") followed by ("size", 10) from the default below.
                        BoundValues[Parameter.Position] = new Tuple<string, object>(Parameter.Name, Value);
                    }
                    else if (Parameter.IsOptional)
                    {
                        BoundValues[Parameter.Position] = new Tuple<string, object>(Parameter.Name, Parameter.DefaultValue);
                    }
                    else
                    {
                        return false;
                    }
                }

                bound = BoundValues;
                return true;
            }
            catch
            {

            }

            return false;
        }


        /// <summary>
        /// コントロールに対してコマンド呼び出しを行います。
        /// </summary>
        private object InvokeControlCommand(MemberInfo member, Tuple<string, object>[] parameters)
        {
            // Only the member's name and the named parameters are sent; the MethodInfo itself
            // stays local.
            return InvokeControlCommand(member.Name, parameters);
        }

        /// <summary>
        /// コントロールに対してコマンド呼び出しを行います。
        /// </summary>
        private object InvokeControlCommand(string name, Tuple<string, object>[] parameters)
        {
            // parameters may be null, as for property reads and for Close.
            RemoteCommand Command = new RemoteCommand(this.Command.Guid, name, parameters); // リモート用コマンド

            // 実行元クライアントのエンドポイントに対して新しいクライアントを作成して処理する
            MessageAgentClient MessageAgentClient = MessageAgent.CreateClient(Client.AgentProxy.Endpoint.ListenUri, startAgent: false, Client.AgentProxy.Endpoint.Binding.OpenTimeout);

            try
            {
                return MessageAgentClient.InvokeControl(Command);
            }
            finally
            {
                // Closing in finally releases the client even when the remote call throws.
                MessageAgentClient.Close();
            }
        }

        /// <summary>
        /// メンバーの一覧を返します。
        /// </summary>
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            // The set removes duplicates, so overloads appear once: two SetText overloads give one
            // "SetText".
            HashSet<string> Names = new HashSet<string>();
            foreach (MemberInfo Member in GetMembers(ControlType))
            {
                Names.Add(Member.Name);
            }
            return Names.ToArray();
        }

        /// <summary>
        /// 基底クラスのメタオブジェクトを返します。
        /// </summary>
        public override DynamicMetaObject GetMetaObject(Expression parameter)
        {
            // No custom binding is added; the DynamicObject defaults route member access to the
            // Try overrides below.
            return base.GetMetaObject(parameter);
        }

        /// <summary>
        /// 存在するメンバーアクセスならば, リモートコマンドを開始して<c>true</c>を返します。
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            try
            {
                // No arguments are passed, so no narrowing by arity happens; an overloaded name,
                // or one shared by several members, gives more than one match and the read fails.
                MemberInfo[] Members = FindMember(ControlType, binder.Name);
                if (Members.Length != 1)
                {
                    return false;
                }

                // Methods cannot be read as values; only a property or field leads to a remote
                // read, whose return value becomes the result.
                if (Members[0] is PropertyInfo || Members[0] is FieldInfo)
                {
                    result = InvokeControlCommand(Members[0], null);
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any exception, including a failed remote call, becomes false, so the caller sees
                // a failed binding rather than the original error.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 存在するメンバーアクセスならば, リモートコマンドを開始して<c>true</c>を返します。
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            try
            {
                MemberInfo[] Members = FindMember(ControlType, binder.Name);
                if (Members.Length != 1)
                {
                    return false;
                }

                if (Members[0] is PropertyInfo || Members[0] is FieldInfo)
                {
                    // The new value goes out as a single parameter named "value", without checking
                    // or converting it against the member's type.
                    InvokeControlCommand(Members[0], new Tuple<string, object>[] { new Tuple<string, object>("value", value) });
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 一致するメソッドが一つだけ存在すれば, パラメータを指定してリモートコマンドを開始して<c>true</c>を返します。
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            try
            {
                MethodInfo Method = null;
                Tuple<string, object>[] BoundValues = null;
                // Every candidate is tried, and the first method that binds is kept together with
                // its bound values.
                foreach (MemberInfo Member in FindMember(ControlType, binder.Name, args))
                {
                    Tuple<string, object>[] Values = null;
                    if (TryBindParameters(Member as MethodInfo, binder, args, out Values))
                    {
                        if (Method == null)
                        {
                            Method = Member as MethodInfo;
                            BoundValues = Values;
                        }
                        else
                        {
                            // A second method that also binds makes the call ambiguous, so nothing
                            // is sent.
                            return false;
                        }
                    }
                }

                if (Method == null)
                {
                    // No candidate could bind the arguments, so the call reports failure.
                    return false;
                }

                // The remote return value becomes the result of the dynamic call.
                result = InvokeControlCommand(Method, BoundValues);
                return true;
            }
            catch
            {
            }
            // Reached only after a caught exception, which is discarded; the call reports failure.
            return false;
        }

        /// <summary>
        /// Supplies the name and argument count that TryInvokeMember needs when it is called
        /// directly, as SetText does, rather than through the dynamic runtime.
        /// </summary>
        public class DummyInvokeMemberBinder : InvokeMemberBinder
        {
            /// <summary>
            /// The CallInfo holds only the argument count, with no named arguments; the second base
            /// argument asks for case-insensitive matching.
            /// </summary>
            public DummyInvokeMemberBinder(string name, object[] args) : base(name, true, new CallInfo(args != null ? args.Length : 0)) { }

            public override DynamicMetaObject FallbackInvoke(DynamicMetaObject target, DynamicMetaObject[] args, DynamicMetaObject errorSuggestion)
            {
                // The fallbacks run only when the dynamic runtime binds through this binder;
                // direct calls to TryInvokeMember never reach them, so they just refuse.
                throw new NotSupportedException();
            }

            public override DynamicMetaObject FallbackInvokeMember(DynamicMetaObject target, DynamicMetaObject[] args, DynamicMetaObject errorSuggestion)
            {
                // The same applies to member invocation: the runtime is never expected to bind
                // through this binder.
                throw new NotSupportedException();
            }
        }
    }
}
