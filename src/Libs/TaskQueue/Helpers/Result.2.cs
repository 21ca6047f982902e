/*
 * Holds one queued task's outcome: a status code, plus its data on success.
 */
using System.Collections.Generic;

namespace ObneRen.Libs.TaskQueue.Helpers
{
    public class Result
    {
        public Result() { }
        public Queue.ResultCodes Code { get; set; }
        public object Data;
    }
}
