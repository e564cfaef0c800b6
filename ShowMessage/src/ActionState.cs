/*
 * Collects a dialog's result together with an ordered list of output, error and informational
 * items that the dialog appends while it runs, so that a command can later write them to the
 * pipeline and the streams. ActionState keeps that list under a lock, because items may be
 * appended on a dialog's thread while another thread reads them. The serializable ResultData
 * subclasses are the items: OutputData routes a value to the pipeline, a note property or a
 * variable; ErrorData carries an error record and whether it ends the command; TextData carries a
 * warning or other informational record.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace ShowMessage
{
    /// <summary>
    /// The state of a dialog: its result and the data it appends for the pipeline and the streams.
    /// </summary>
    public class ActionState
    {
        /// <summary>
        /// The list is also the lock for Append, GetComplexData and Clear.
        /// </summary>
        private readonly List<ResultData> data = new List<ResultData>();

        public object Result { get; set; }

        /// <summary>
        /// The asynchronous state that runs this dialog; null when it runs synchronously.
        /// </summary>
        public AsyncActionState Control
        {
            // Through an ActionState reference this yields the AsyncActionState itself;
            // AsyncActionState hides it with a Control of another type.
            get { return this as AsyncActionState; }
        }

        public void Append(ResultData item)
        {
            lock (data)
            {
                data.Add(item);
            }
        }

        public void Append(InformationalRecord record)
        {
            Append(new TextData(record));
        }

        public void Append(object data, bool toPipeline, bool toComplex, string propertyName, string variableName)
        {
            Append(new OutputData(data, toPipeline, toComplex, propertyName, variableName));
        }

        public ResultData[] GetComplexData()
        {
            lock (data)
            {
                // A copy, so callers can loop over it while the dialog keeps appending.
                return data.ToArray();
            }
        }

        public void Clear()
        {
            lock (data)
            {
                data.Clear();
            }
            // Only the list is guarded; Result is reset outside the lock.
            Result = null;
        }
    }

    [Serializable]
    public abstract class ResultData
    {
    }

    [Serializable]
    public class OutputData : ResultData
    {
        public object Data { get; private set; }

        public string PropertyName { get; private set; }

        public bool ToPipeline { get; private set; }

        public bool ToComplexData { get; private set; }

        public bool ToVariables { get; private set; }

        public OutputData(object data, bool toPipeline, bool toComplexData, string propertyName, string variableName)
        {
            Data = data;
            ToPipeline = toPipeline;
            ToComplexData = toComplexData;
            // Any variable name makes ToVariables true, and PropertyName falls back to it: (null,
            // "x") gives PropertyName "x", while ("p", "x") gives "p" with ToVariables still true.
            ToVariables = variableName != null;
            PropertyName = propertyName ?? variableName;
        }
    }

    [Serializable]
    public class ErrorData : ResultData
    {
        public ErrorRecord ErrorRecord { get; private set; }

        public bool IsTerminating { get; private set; }

        public ErrorData(ErrorRecord errorRecord, bool isTerminating)
        {
            ErrorRecord = errorRecord;
            IsTerminating = isTerminating;
        }

        /// <summary>
        /// The record's error ID is the exception's type name, such as "InvalidOperationException",
        /// with no target object.
        /// </summary>
        public ErrorData(Exception exception, bool isTerminating)
            : this(new ErrorRecord(exception, exception.GetType().Name, ErrorCategory.NotSpecified, null), isTerminating)
        {
        }
    }

    [Serializable]
    public class TextData : ResultData
    {
        public InformationalRecord Record { get; private set; }

        public object Data { get; private set; }

        public TextData(InformationalRecord record)
        {
            Record = record;
            // Keeps the message as Data, or null for a null record.
            Data = record != null ? record.Message : null;
        }
    }
}
