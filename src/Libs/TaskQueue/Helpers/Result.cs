/*
 * Pairs a queue outcome code with the data a task returned.
 */
namespace ObneRen.Libs.TaskQueue.Helpers
{
    public class Result
    {
        public Queue.ResultCodes Code { get; set; }
        public object Data;
    }
}
