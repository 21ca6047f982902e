/*
 * Runs submitted tasks one at a time on a background worker and lets each caller block until its
 * own task's outcome is known. AddAndWait puts an unstarted Task<object>, paired with a fresh
 * Guid, into a bounded queue. The worker started by the inspector takes entries in order, runs
 * each one, and files its id as succeeded, timed out (null result) or failed. The waiting caller
 * polls those status collections, turns the entry into a Result and stores it under the id. An
 * optional cache key lets later callers with the same key reuse a successful task's Result instead
 * of queuing their own task.
 */
using ObneRen.Libs.Com;
using ObneRen.Libs.TaskQueue.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObneRen.Libs.TaskQueue
{
    public static class Queue
    {
        /// <summary>
        /// Capacity of the blocking queue: once 20 entries are waiting, Add blocks until the worker
        /// takes one.
        /// </summary>
        static int _taskQueueSize = 20;
        /// <summary>
        /// Each item is a single-entry dictionary that pairs a task's id with the task.
        /// </summary>
        static BlockingCollection<Dictionary<Guid, Task<object>>> _taskQueue;

        /// <summary>
        /// All three status collections are guarded by locking _tasksWithStatusCompleted. The
        /// worker adds to them, and FindTaskInCompletedList reads and removes from them.
        /// </summary>
        static List<Guid> _tasksWithStatusErrorFinded = new List<Guid>();
        static List<Guid> _tasksWithStatusTimeoutExceeded = new List<Guid>();
        static Dictionary<Guid, object> _tasksWithStatusCompleted = new Dictionary<Guid, object>();
        /// <summary>
        /// Maps a caller's cache key to the task id whose result it shares. Entries remain after
        /// success and are dropped after a timeout or error.
        /// </summary>
        static Dictionary<string, Guid> _tasksCacheId = new Dictionary<string, Guid>();
        /// <summary>
        /// Final Result per task id, kept so that callers with a matching cache key can read it
        /// after the first waiter has finished.
        /// </summary>
        static Dictionary<Guid, Result> _tasksCacheResult = new Dictionary<Guid, Result>();

        static Task _inspector;

        public enum ResultCodes
        {
            Error = 0,
            Success,
            Timeout
        }

        /// <summary>
        /// Blocks until the task's outcome is known. With an empty or whitespace key, every call
        /// queues its own task. With a key already mapped, the given task is never started, and the
        /// call waits for the Result of the task mapped to that key.
        /// </summary>
        public static Result AddAndWait(Task<object> task, string taskCacheId)
        {
            var taskId = Guid.Empty;
            var noTaskCacheId = string.IsNullOrWhiteSpace(taskCacheId);
            var taskCacheExists = false;
            lock (_tasksCacheId) {
                // The lookup, enqueue and key insertion all happen under one lock, so two callers
                // with the same new key cannot both queue a task. The inner lock on the same
                // object is re-entrant.
                taskCacheExists = !noTaskCacheId && _tasksCacheId.TryGetValue(taskCacheId, out taskId);
                if (taskCacheExists == false) {
                    taskId = Guid.NewGuid();
                    AddToQueue(taskId, task);
                    if (!noTaskCacheId) {
                        lock (_tasksCacheId) {
                            _tasksCacheId.Add(taskCacheId, taskId);
                        }
                    }
                }
            }
            if (taskCacheExists == false) {
                return WaitForTaskCompletion(taskId);
            }
            return WaitForTaskResultCaching(taskId);
        }

        static void AddToQueue(Guid taskId, Task<object> task)
        {
            try {
                // BlockingCollection.Add blocks while the queue is full and throws once adding has
                // been completed. Such an error is logged and rethrown to the caller.
                _taskQueue.Add(new Dictionary<Guid, Task<object>>() { { taskId, task } });
            } catch (Exception ex) {
                Utils.GetInstance().GetLoggerInstance()
                     .Debug(@"Прозошла ошибка при добавлении задачи в очередь:" + taskId + "," + ex, "TaskQueue");
                throw;
            }
            Utils.GetInstance().GetLoggerInstance()
                .Debug(@"Добавили задачу в очередь:" + taskId, "TaskQueue");
        }

        static Result WaitForTaskCompletion(Guid taskId)
        {
            return FindTaskInCompletedList(taskId);
        }

        static Result WaitForTaskResultCaching(Guid taskId)
        {
            // Polls every 100 ms, with no time limit, until the first waiter for this id has
            // stored its Result.
            while (true) {
                lock (_tasksCacheResult) {
                    if (_tasksCacheResult.TryGetValue(taskId, out var result)) {
                        return result;
                    }
                }
                Thread.Sleep(100);
            }
        }

        static void StartPerformTasks()
        {
            // The status collections are emptied whenever a worker starts, so outcomes left from a
            // previous worker are discarded.
            ClearSubsidiaryLists();

            while (_taskQueue.IsCompleted == false) {
                // TryTake without a timeout returns at once, so while the queue is empty the loop
                // keeps re-checking IsCompleted.
                if (_taskQueue.TryTake(out Dictionary<Guid, Task<object>> currentTask)) {
                    var entry = currentTask.First();
                    var task = entry.Value;
                    var taskId = entry.Key;

                    Utils.GetInstance().GetLoggerInstance()
                        .Debug(@"Processing: решаем задачу - " + taskId, "TaskQueue");

                    var hasException = false;
                    // The worker starts each task and waits for it before taking the next, so
                    // tasks run one after another. A task must not already have been started by
                    // its caller.
                    task.Start();
                    try {
                        task.Wait();
                    } catch (AggregateException ae) {
                        hasException = true;
                        foreach (var ex in ae.InnerExceptions) {
                            Utils.GetInstance().GetLoggerInstance()
                                 .Error(@"Processing: ошибки при решении задачи - " + taskId + ", " + ex, "TaskQueue");
                        }
                    }

                    if (hasException) {
                        Utils.GetInstance().GetLoggerInstance()
                              .Debug(@"Processing: задача не была решена, произошла ошибка(и) в ходе решения - " + taskId, "TaskQueue");
                        lock (_tasksWithStatusCompleted) {
                            _tasksWithStatusErrorFinded.Add(taskId);
                        }
                    } else if (task.Result == null) {
                        Utils.GetInstance().GetLoggerInstance()
                              .Debug(@"Processing: задача не была решена, время на решение закончилось - " + taskId, "TaskQueue");
                        lock (_tasksWithStatusCompleted) {
                            _tasksWithStatusTimeoutExceeded.Add(taskId);
                        }
                    } else {
                        Utils.GetInstance().GetLoggerInstance()
                            .Debug(@"Processing: задача решена успешно - " + taskId, "TaskQueue");
                        lock (_tasksWithStatusCompleted) {
                            _tasksWithStatusCompleted.Add(taskId, task.Result);
                        }
                    }                    
                }
            }
        }

        static void StartWorkWithQueue()
        {
            Utils.GetInstance().GetLoggerInstance()
                .Debug(@"Подготавливаем 'работника' к работе", "TaskQueue");

            // The worker runs as its own task and the inspector waits on it, so the inspector
            // stays incomplete for as long as the worker loop runs. Any exception escaping the
            // loop is logged.
            var worker = new Task(StartPerformTasks);            
            try {
                worker.Start();
                worker.Wait();
            } catch(Exception ex) {
                Utils.GetInstance().GetLoggerInstance()
                     .Error(@"Произошла ошибка у 'работника': " + ex, "TaskQueue");
            } finally {
                worker?.Dispose();
                Utils.GetInstance().GetLoggerInstance()
                    .Debug(@"'Работник' завершил работу", "TaskQueue");
            }
        }

        public static void CreateInspectorIfNotExist()
        {
            if (IsInspectorExists() == false) {
                CreateInspector();
            }
        }

        static void CreateInspector()
        {
            _inspector = new Task(StartWorkWithQueue);
            _inspector.Start();
        }

        static bool IsInspectorExists()
        {
            // A finished inspector counts as absent, so CreateInspectorIfNotExist starts a new one
            // once the worker loop has ended.
            return _inspector != null && _inspector.IsCompleted == false;
        }

        static void ClearSubsidiaryLists()
        {
            lock (_tasksWithStatusCompleted) {
                _tasksWithStatusCompleted.Clear();
                _tasksWithStatusTimeoutExceeded.Clear();
                _tasksWithStatusErrorFinded.Clear();
            }
        }

        static Result FindTaskInCompletedList(Guid taskId)
        {
            var result = new Result();

            // Polls every 10 ms until the id appears in one of the status collections. If the
            // queue completes first, the loop ends and the not-found branch below yields Error.
            while (_taskQueue.IsCompleted == false) {
                lock (_tasksWithStatusCompleted) {
                    if (_tasksWithStatusTimeoutExceeded.Contains(taskId)
                        || _tasksWithStatusErrorFinded.Contains(taskId)
                        || _tasksWithStatusCompleted.ContainsKey(taskId)) {
                        break;
                    }
                }
                Thread.Sleep(10);
            }

            bool isCompleted, isTimeout, isError;
            object completedData;
            lock (_tasksWithStatusCompleted) {
                isCompleted = _tasksWithStatusCompleted.TryGetValue(taskId, out completedData);
                // The id is removed from whichever collection held it, so only one waiter consumes
                // an outcome. Other callers sharing the key read it from _tasksCacheResult.
                _tasksWithStatusCompleted.Remove(taskId);
                isTimeout = !isCompleted && _tasksWithStatusTimeoutExceeded.Remove(taskId);
                isError = !isCompleted && !isTimeout && _tasksWithStatusErrorFinded.Remove(taskId);
            }
            if (isCompleted) {
                result.Code = ResultCodes.Success;
                result.Data = completedData;
                Utils.GetInstance().GetLoggerInstance()
                    .Debug(@"Было обнаружено успешное завершение у задачи:" + taskId, "TaskQueue");
            } else {
                if (isTimeout) {
                    result.Code = ResultCodes.Timeout;
                    Utils.GetInstance().GetLoggerInstance()
                        .Debug(@"Было обнаружено завершение по таймауту у задачи:" + taskId, "TaskQueue");
                } else if (isError) {
                    result.Code = ResultCodes.Error;
                    Utils.GetInstance().GetLoggerInstance()
                        .Debug(@"Было обнаружено завершение с ошибкой у задачи:" + taskId, "TaskQueue");
                } else {
                    result.Code = ResultCodes.Error;
                    Utils.GetInstance().GetLoggerInstance()
                        .Error(@"Не удалось найти задачу ни в одном из списков:" + taskId, "TaskQueue");
                }
                // After a timeout or error, every cache key pointing at this id is removed, so the
                // next call with that key queues a fresh task. After a success the keys stay, and
                // later callers reuse the stored Result.
                lock (_tasksCacheId) {
                    foreach (var kvp in _tasksCacheId.Where(kvp => kvp.Value.Equals(taskId)).ToList()) {
                        _tasksCacheId.Remove(kvp.Key);
                    }
                }
            }
            // Any earlier Result stored for the same id is overwritten.
            lock (_tasksCacheResult) {
                if (_tasksCacheResult.ContainsKey(taskId)) {
                    _tasksCacheResult[taskId] = result;
                } else {
                    _tasksCacheResult.Add(taskId, result);
                }
            }
            return result;
        }

        public static void CreateQueueIfNotExist()
        {
            if (IsQueueExists() == false) {
                CreateQueue();
            }
        }

        static bool IsQueueExists()
        {
            // A queue whose adding has been completed and which is empty counts as absent, so
            // CreateQueue replaces it with a new one.
            if (_taskQueue == null || _taskQueue.IsCompleted) {
                return false;
            }
            return true;
        }

        static void CreateQueue()
        {
            _taskQueue = new BlockingCollection<Dictionary<Guid, Task<object>>>(_taskQueueSize);
        }
    }
}
