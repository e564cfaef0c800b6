/*
 * Carries the output of a message agent command between agent and server as one Base64 string.
 * Each piece of output becomes a tuple of DataAttributes flags, a name and a value. GetData and
 * ConvertToData flatten an ActionState, an AsyncActionState or plain pipeline objects into that
 * list, and AppendData rebuilds ActionState entries from it. Only Base64DataString is a data
 * member, so serialising reads the list from the wrapped state at that moment. Deserialising fills
 * an instance holding no state, whose list is later replayed into a target with AppendDataTo or
 * SetDataTo. DataBinder limits incoming payloads to a fixed set of types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace ShowMessage
{
    /// <summary>
    /// Agent側の情報をServer側に通知するためのデータコンテナです。
    /// </summary>
    [Serializable]
    [DataContract]
    public class RemoteActionState
    {
        /// <summary>
        /// When this is set, Data reads from and writes to this state instead of dataField.
        /// </summary>
        private ActionState actionStateField;
        /// <summary>
        /// Holds an asynchronous run; the ActionState property falls back to the state this object
        /// holds when actionStateField is null.
        /// </summary>
        private AsyncActionState asyncActionStateField;
        /// <summary>
        /// Used only when neither state is wrapped, as after deserialisation or when built from
        /// plain output objects.
        /// </summary>
        private List<Tuple<DataAttributes, string, object>> dataField;

        /// <summary>
        /// コマンド実行状態を取得・設定します。
        /// </summary>
        public ActionState ActionState { get { if (this.actionStateField != null) { return this.actionStateField; } if (this.asyncActionStateField != null) { return this.asyncActionStateField.ActionState; } return this.actionStateField; } private set { this.actionStateField = value; } }


        /// <summary>
        /// 非同期コマンド実行状態を取得・設定します。
        /// </summary>
        public AsyncActionState AsyncActionState { get { if (this.asyncActionStateField != null) { return this.asyncActionStateField; } return null; } private set { this.asyncActionStateField = value; } }

        /// <summary>
        /// シリアル化対象のデータ。
        /// </summary>
        public List<Tuple<DataAttributes, string, object>> Data { get { if (this.ActionState == null) { return this.dataField; } return GetData(this.ActionState); } set { if (this.ActionState == null) { this.dataField = value; } else { SetData(this.ActionState, value); } } }

        /// <summary>
        /// Data の獲得と設定をBase64文字列にして行います。
        /// </summary>
        [DataMember()]
        public string Base64DataString { get { return ToBase64String(this.Data); } set { this.Data = FromBase64String(value); } }


        /// <summary>
        /// データの状態を示すビットフラグ列挙型です。
        /// </summary>
        [Flags]
        public enum DataAttributes { None = 0, Result = 1, Pipeline = 2, Complex = 4, Variable = 8, Text = 16, Error = 32 }

        /// <summary>
        /// Agent側から受け取るデータの型を、データとエラーに使われる型だけに限ります。
        /// </summary>
        private sealed class DataBinder : SerializationBinder
        {
            /// <summary>
            /// BinaryFormatter calls this for each type named in the stream; returning the type
            /// lets the object be built, and throwing stops the whole deserialisation.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The form "typeName, assemblyName" is an assembly-qualified name; a type that
                // cannot be loaded comes back null and is rejected like a disallowed one.
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException(string.Format("Type '{0}' is not allowed.", typeName));
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their innermost element type, so int[][] passes because int
                // does.
                while (type.IsArray)
                {
                    type = type.GetElementType();
                }
                // Besides primitives, enums and a few simple structs, only the tuple list, its
                // tuple element, ErrorRecord and exception types pass; a payload naming any other
                // type fails with SerializationException.
                return type.IsPrimitive || type.IsEnum ||
                    type == typeof(string) || type == typeof(decimal) ||
                    type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid) ||
                    type == typeof(List<Tuple<DataAttributes, string, object>>) || type == typeof(Tuple<DataAttributes, string, object>) ||
                    type == typeof(ErrorRecord) || typeof(Exception).IsAssignableFrom(type);
            }
        }

        /// <summary>
        /// Base64文字列からシリアルデータを取得します。
        /// </summary>
        protected internal static List<Tuple<DataAttributes, string, object>> FromBase64String(string value)
        {
            // Null and empty both give null, matching ToBase64String, which writes a null list as
            // an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Convert.FromBase64String throws FormatException on text that is not Base64; nothing
            // in this method catches it.
            MemoryStream stream = new MemoryStream(Convert.FromBase64String(value));

            BinaryFormatter formatter = new BinaryFormatter();
            // The binder vets every type named in the stream before that type's object is created.
            formatter.Binder = new DataBinder();

            // The root object must be the tuple list itself; any other root type makes this cast
            // throw.
            return (List<Tuple<DataAttributes, string, object>>)formatter.Deserialize(stream);

        }

        /// <summary>
        /// シリアルデータをBase64文字列に変換します。
        /// </summary>
        protected internal static string ToBase64String(List<Tuple<DataAttributes, string, object>> value)
        {
            // Null becomes an empty string, which FromBase64String reads back as null, so a
            // missing list survives the round trip.
            if (value == null)
            {
                return string.Empty;
            }

            MemoryStream stream = new MemoryStream();

            BinaryFormatter formatter = new BinaryFormatter();
            // Every Item3 value is serialised along with the list, so each must be serialisable,
            // and on the reading side its type must also pass DataBinder.
            formatter.Serialize(stream, value);

            return Convert.ToBase64String(stream.ToArray());
        }


        /// <summary>
        /// 辞書をデータに変換します。
        /// </summary>
        protected internal static List<Tuple<DataAttributes, string, object>> ConvertToData(IDictionary dictionary)
        {
            // A fresh list is returned even for null input, so callers can AddRange the result
            // without checks.
            List<Tuple<DataAttributes, string, object>> Values = new List<Tuple<DataAttributes, string, object>>();

            if (dictionary == null)
            {
                return Values;
            }

            // Each entry becomes one Complex tuple named by the key's text; @{a=1} gives (Complex,
            // "a", 1).
            foreach (DictionaryEntry Record in dictionary)
            {
                // 辞書型の場合はComplexデータとして登録する
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Complex, Record.Key.ToString(), Record.Value));
            }

            return Values;
        }


        /// <summary>
        /// 列挙可能なオブジェクトをデータに変換します。
        /// </summary>
        protected internal static List<Tuple<DataAttributes, string, object>> ConvertToData(IEnumerable enumerable)
        {
            List<Tuple<DataAttributes, string, object>> Values = new List<Tuple<DataAttributes, string, object>>();

            if (enumerable == null)
            {
                return Values;
            }

            // Each element goes through the object overload, so nested collections flatten. @(1,
            // @(2, "x")) gives Pipeline tuples for 1, 2 and "x", in that order.
            foreach (object Record in enumerable)
            {
                Values.AddRange(ConvertToData(Record));
            }

            return Values;
        }

        /// <summary>
        /// コマンド実行パイプラインのオブジェクトをデータに変換します。
        /// </summary>
        protected internal static List<Tuple<DataAttributes, string, object>> ConvertToData(object value)
        {
            List<Tuple<DataAttributes, string, object>> Values = new List<Tuple<DataAttributes, string, object>>();

            if (value == null)
            {
                return Values;
            }

            // Values from PowerShell are usually wrapped in PSObject, so the tests below look at
            // the wrapped base object.
            if (value is PSObject)
            {
                value = ((PSObject)value).BaseObject;
            }

            // The order of the tests decides each tag. DialogBoxResult comes first so it is tagged
            // Result. Strings are caught before IEnumerable so they are not split into characters.
            // IDictionary comes before IEnumerable, so a hashtable gives keyed Complex tuples
            // rather than its DictionaryEntry items as pipeline values.
            if (value is DialogBoxResult)
            {
                // DialogBoxResultの場合は結果データとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Result, null, value));
            }
            else if (value is PSPropertyInfo)
            {
                // PSPropertyInfoの場合はComplexデータとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Complex, ((PSPropertyInfo)value).Name, ((PSPropertyInfo)value).Value));
            }
            else if (value is PSVariable)
            {
                // PSVariableの場合はVariableデータとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Variable, ((PSVariable)value).Name, ((PSVariable)value).Value));
            }
            else if (value is ErrorRecord || value is Exception)
            {
                // エラーの場合はエラーデータとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Error, false.ToString(), value));
            }
            else if (value is InformationalRecord)
            {
                // 情報レコードの場合はテキストデータとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Text, value.GetType().Name, ((InformationalRecord)value).Message));
            }
            else if (value is ActionState)
            {
                // ActionStateの場合は別のRemoteActionStateとなるので再度展開する
                Values.AddRange(GetData((ActionState)value));
            }
            else if (value is AsyncActionState)
            {
                // AsyncActionStateの場合は別のRemoteActionStateとなるので再度展開する
                Values.AddRange(GetData(((AsyncActionState)value).ActionState));
            }
            else if (value is ValueType || value is string)
            {
                // プリミティブ型や文字列の場合はパイプラインデータとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Pipeline, null, value));
            }
            else if (value is IDictionary)
            {
                // 辞書の場合は再度展開して登録
                Values.AddRange(ConvertToData((IDictionary)value));
            }
            else if (value is IEnumerable)
            {
                // 列挙可能なオブジェクトの場合は再度展開して登録
                Values.AddRange(ConvertToData((IEnumerable)value));
            }

            // A value matching no branch, such as an instance of a class that is not enumerable,
            // adds nothing and is dropped.
            return Values;
        }

        /// <summary>
        /// 指定した<see cref="ActionState"/>から状態を取得します。
        /// </summary>
        protected internal static List<Tuple<DataAttributes, string, object>> GetData(ActionState actionState)
        {
            List<Tuple<DataAttributes, string, object>> Values = new List<Tuple<DataAttributes, string, object>>();

            // A null state gives an empty list; for example, an AsyncActionState whose ActionState
            // is null adds nothing in ConvertToData.
            if (actionState == null)
            {
                return Values;
            }

            // When there is a dialog result, it is always the first tuple, ahead of all complex
            // data.
            if (actionState.Result is DialogBoxResult)
            {
                // 結果データとして登録
                Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Result, null, actionState.Result));
            }

            // OutputData flags are tested in the order Complex, Variable, Pipeline, so an item
            // marked both for complex data and for variables is sent only as Complex.
            foreach (ResultData Data in actionState.GetComplexData())
            {
                if (Data is OutputData && ((OutputData)Data).ToComplexData)
                {
                    // Complexデータとして登録
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Complex, ((OutputData)Data).PropertyName, ((OutputData)Data).Data));
                }
                else if (Data is OutputData && ((OutputData)Data).ToVariables)
                {
                    // Variableデータとして登録
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Variable, ((OutputData)Data).PropertyName, ((OutputData)Data).Data));
                }
                else if (Data is OutputData && ((OutputData)Data).ToPipeline)
                {
                    // Pipelineデータとして登録
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Pipeline, ((OutputData)Data).PropertyName, ((OutputData)Data).Data));
                }
                else if (Data is OutputData)
                {
                    // 特に指定なし
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.None, ((OutputData)Data).PropertyName, ((OutputData)Data).Data));
                }
                else if (Data is ErrorData)
                {
                    // エラーデータとして登録
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Error, ((ErrorData)Data).IsTerminating.ToString(), ((ErrorData)Data).ErrorRecord));
                }
                else if (Data is TextData && ((TextData)Data).Record != null)
                {
                    // テキストデータとして登録
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Text, ((TextData)Data).Record.GetType().Name, ((TextData)Data).Record.Message));
                }
                else if (Data is TextData)
                {
                    // テキストデータとして登録
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.Text, typeof(InformationalRecord).Name, ((TextData)Data).Data));
                }
                else
                {
                    // ここにくることはありえない
                    Values.Add(new Tuple<DataAttributes, string, object>(DataAttributes.None, Data.GetType().Name, Data));
                }
            }

            return Values;
        }

        /// <summary>
        /// データを<paramref name="actionState"/>に追加します。
        /// </summary>
        /// <param name="actionState"></param>
        /// <param name="data"></param>
        /// <exception cref="ArgumentNullException"><paramref name="actionState"/> == null</exception>
        protected internal static void AppendData(ActionState actionState, List<Tuple<DataAttributes, string, object>> data)
        {
            // A null state throws, while null data simply means there is nothing to add.
            if (actionState == null)
            {
                throw new ArgumentNullException("actionState");
            }

            if (data == null)
            {
                return;
            }

            // Tuples are replayed in list order. Flags are tested in the order Result, then
            // Pipeline/Complex/Variable, then Error, then Text, so a tuple with several bits set
            // goes to the first branch that matches.
            foreach (Tuple<DataAttributes, string, object> Record in data)
            {

                // A later Result tuple overwrites an earlier one, since the state keeps a single
                // result.
                if (Record.Item1.HasFlag(DataAttributes.Result))
                {
                    // 結果データとして復帰
                    actionState.Result = Record.Item3;
                }
                else if ((Record.Item1 & (DataAttributes.Pipeline | DataAttributes.Complex | DataAttributes.Variable)) != 0)
                {
                    // Pipeline | Complex | Variableデータ
                    bool IsPipeline = Record.Item1.HasFlag(DataAttributes.Pipeline);
                    bool IsComplex = Record.Item1.HasFlag(DataAttributes.Complex);
                    bool IsVariable = Record.Item1.HasFlag(DataAttributes.Variable);

                    // Item2 is the property name, and also the variable name when the Variable bit
                    // is set. (Variable, "x", 5) becomes Append(5, false, false, "x", "x").
                    actionState.Append(Record.Item3, IsPipeline, IsComplex, Record.Item2, (IsVariable ? Record.Item2 : null));
                }
                else if (Record.Item1.HasFlag(DataAttributes.Error))
                {
                    // エラーデータとして復帰
                    bool IsTerminating;
                    // Item2 holds the terminating flag as text such as "True". TryParse leaves
                    // false for null or any other text; ConvertToData always writes "False".
                    bool.TryParse(Record.Item2, out IsTerminating);

                    if (Record.Item3 is ErrorRecord)
                    {
                        actionState.Append(new ErrorData((ErrorRecord)Record.Item3, IsTerminating));
                    }
                    else if (Record.Item3 is Exception)
                    {
                        actionState.Append(new ErrorData((Exception)Record.Item3, IsTerminating));
                    }
                    else if (Record.Item3 != null)
                    {
                        // Any other non-null value becomes an Exception carrying its ToString
                        // text; a null value adds no error at all.
                        actionState.Append(new ErrorData(new Exception(Record.Item3.ToString()), IsTerminating));
                    }
                }
                else if (Record.Item1.HasFlag(DataAttributes.Text))
                {
                    // テキストデータ
                    string Message = Record.Item3 != null ? Record.Item3.ToString() : string.Empty;
                    // 文字列データとして復帰
                    try
                    {
                        // テキストデータとして復帰してみる
                        // 情報レコードの名前空間は情報レコードのアセンブリのタイプのものとする。
                        Type InformationalRecordType = typeof(InformationalRecord).Assembly.GetType(string.Format("{0}.{1}", typeof(InformationalRecord).Namespace, Record.Item2));

                        // The name in Item2 is looked up in the System.Management.Automation
                        // assembly and namespace, so "WarningRecord" resolves to WarningRecord and
                        // is built with its public string constructor. An unknown name, or one
                        // with no such constructor, yields null here.
                        ConstructorInfo InformationalRecordConstructor = InformationalRecordType != null ? InformationalRecordType.GetConstructor(new Type[] { typeof(string) }) : null;

                        // The as-cast gives null when the built object is not an
                        // InformationalRecord, which sends the text down the plain pipeline
                        // branch.
                        InformationalRecord InformationalRecord = InformationalRecordConstructor != null ? InformationalRecordConstructor.Invoke(new object[] { Message }) as InformationalRecord : null;

                        // A null record at this point means the text is kept, but only as an
                        // unnamed pipeline string.
                        if (InformationalRecord != null)
                        {
                            // 情報レコードのクラスで見つかればテキストデータを設定する。
                            actionState.Append(new TextData(InformationalRecord));
                        }
                        else
                        {
                            // 情報レコードのクラスで見つからなければパイプラインデータを設定する。
                            actionState.Append(Message, false, false, null, null);
                        }
                    }
                    catch (Exception Exception)
                    {
                        // テキスト化できなければ、タイプ違いの情報レコードと明示して文字列の表示を試みる･･･
                        actionState.Append(string.Format("[{0}:{1}][{2}]", Record.Item2, Message, Exception.Message), false, false, null, null);
                    }
                }
                else
                {
                    // Tuples with no known flag, such as OutputData sent as None, return as plain
                    // output named by Item2.
                    actionState.Append(Record.Item3, false, false, Record.Item2, null);
                }
            }
        }

        /// <summary>
        /// 指定した<see cref="ActionState"/>に対してデータを設定します。
        /// </summary>
        /// <param name="actionState"></param>
        /// <param name="data"></param>
        /// <exception cref="ArgumentNullException"><paramref name="actionState"/> == null</exception>
        protected internal static void SetData(ActionState actionState, List<Tuple<DataAttributes, string, object>> data)
        {
            if (actionState == null)
            {
                throw new ArgumentNullException("actionState");
            }

            // Clearing first makes SetData replace the state's contents, whereas AppendData adds
            // to whatever is already there.
            actionState.Clear();

            AppendData(actionState, data);

        }

        /// <summary>
        /// データを指定した<see cref="ActionState"/>に追加します。
        /// </summary>
        public void AppendDataTo(ActionState actionState)
        {
            // this.Data comes from the wrapped state when there is one, and otherwise from the
            // stored list.
            AppendData(actionState, this.Data);
        }

        /// <summary>
        /// 指定した<see cref="ActionState"/>にデータを設定します。
        /// </summary>
        public void SetDataTo(ActionState actionState)
        {
            // The target is cleared before the replay, so any output it already holds is
            // discarded.
            SetData(actionState, this.Data);
        }

        /// <summary>
        /// Leaves both states null, so Data is stored in and read from the plain list.
        /// </summary>
        public RemoteActionState()
        {

        }

        /// <summary>
        /// <see cref="ActionState"/>による初期化
        /// </summary>
        public RemoteActionState(ActionState actionState)
        {
            // Wraps the live state, so serialising later sends what the state holds at that
            // moment, not a copy taken here.
            this.ActionState = actionState;
        }

        /// <summary>
        /// <see cref="AsyncActionState"/>による初期化
        /// </summary>
        public RemoteActionState(AsyncActionState actionState)
        {
            this.AsyncActionState = actionState;
        }

        /// <summary>
        /// 出力による初期化
        /// </summary>
        public RemoteActionState(object output)
        {
            // The runtime type is checked, so a state passed typed as object is still wrapped
            // live; any other non-null output is converted once, at this point.
            if (output is ActionState)
            {
                this.actionStateField = output as ActionState;
            }
            else if (output is AsyncActionState)
            {
                this.asyncActionStateField = output as AsyncActionState;
            }
            else if (output != null)
            {
                // Null output leaves every field null, so Data is null and Base64DataString is
                // empty.
                this.dataField = ConvertToData(output);
            }
        }
    }
}
