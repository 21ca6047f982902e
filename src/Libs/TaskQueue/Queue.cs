/*
 * Runs queued Task<object> jobs one at a time on a single background worker and hands their
 * outcomes back to waiting callers. Producers put one-entry Guid-to-task dictionaries into a
 * bounded BlockingCollection; the worker, started by the inspector task, takes each one, starts
 * and waits for it, files the outcome as error, timeout (null result) or success, and raises
 * OnTaskFinished. AddAndWait callers poll FindTaskInCompletedList, which consumes that outcome and
 * stores it in _dicCachedResults, where callers sharing a cache id read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObneRen.Libs.Com;
using ObneRen.Libs.TaskQueue.Helpers;

namespace ObneRen.Libs.TaskQueue
{
    public static class Queue
    {
        public enum ResultCodes
        {
            Error = 0,
            Success,
            Timeout,
            InnerError
        }

        private const string STAGE = "TaskQueue";
        /// <summary>
        /// Bounded capacity: with 20 entries waiting, a further Add blocks until the worker takes
        /// one.
        /// </summary>
        private static readonly int _taskQueueSize = 20;

        /// <summary>
        /// These outcome collections are filled by the worker; FindTaskInCompletedList removes each
        /// entry once it has been read. Both sides hold _lockCompletedTasks.
        /// </summary>
        private static readonly List<Guid> _listErrorTasks = new List<Guid>();
        private static readonly List<Guid> _listTimeoutTasks = new List<Guid>();
        private static readonly Dictionary<Guid, Object> _dicCompletedTasks = new Dictionary<Guid, Object>();
        /// <summary>
        /// Maps a caller's cache id to the Guid of the task run for it; entries are dropped only
        /// after a non-success outcome, so a successful result stays reachable by that id.
        /// </summary>
        private static readonly Dictionary<string, Guid> _dicTasksCacheId = new Dictionary<string, Guid>();
        /// <summary>
        /// Final Result per Guid, written by FindTaskInCompletedList for every outcome; nothing in
        /// this class removes entries.
        /// </summary>
        private static readonly Dictionary<Guid, ObneRen.Libs.TaskQueue.Helpers.Result> _dicCachedResults = new Dictionary<Guid, Libs.TaskQueue.Helpers.Result>();

        /// <summary>
        /// The three locks are never held together: FindTaskInCompletedList releases each before
        /// taking the next. AddAndWait holds _lockTasksCacheId while enqueueing, so while the queue
        /// is full, other AddAndWait calls and the cache-id cleanup wait as well.
        /// </summary>
        private static readonly Object _lockTasksCacheId = new object();
        private static readonly Object _lockCachedResults = new object();
        private static readonly Object _lockCompletedTasks = new object();

        /// <summary>
        /// Raised on the worker thread after each task's outcome is recorded, for tasks from both
        /// Add and AddAndWait.
        /// </summary>
        public static Action<Guid, Helpers.Result> OnTaskFinished;

        /// <summary>
        /// Each item is a one-entry dictionary pairing a Guid with a task that has not been
        /// started; the worker starts it.
        /// </summary>
        private static BlockingCollection<Dictionary<Guid, Task<Object>>> _taskQueue;
        private static Task _inspector;

        public static void CreateInspectorIfNotExist()
        {
            // A new inspector is started only when none exists or the previous one has finished,
            // which happens once its worker loop ends.
            if (_inspector == null || _inspector.IsCompleted)
            {
                _inspector = new Task(StartWorkWithQueue);
                _inspector.Start();
            }
        }

        /// <summary>
        /// Добавление задачи в очередь
        /// </summary>
        /// <param name="task">Задача</param>
        /// <param name="taskId">Идентификатор задачи</param>
        public static bool Add(Task<Object> task, Guid taskId)
        {
            // The caller picks the Guid; the outcome is filed under it in the outcome collections
            // and reported through OnTaskFinished.
            return AddToQueue(taskId, task);
        }

        public static Helpers.Result AddAndWait(Task<Object> task, string taskCacheId = null)
        {
            var guid = Guid.Empty;

            bool useCache = !string.IsNullOrWhiteSpace(taskCacheId);

            bool taskCacheExists = false;
            lock (_lockTasksCacheId)
            {
                // Lookup and enqueue share one lock, so two callers with the same cache id cannot
                // both enqueue a task.
                taskCacheExists = useCache && _dicTasksCacheId.TryGetValue(taskCacheId, out guid);

                if (!taskCacheExists)
                {
                    var id = Guid.NewGuid();

                    if (AddToQueue(id, task))
                    {
                        if (useCache)
                        {
                            _dicTasksCacheId.Add(taskCacheId, id);
                        }

                        guid = id;
                    }
                    else
                    {
                        guid = Guid.Empty;
                    }
                }
            }

            if (!taskCacheExists && guid == Guid.Empty) return null;

            // Trace: caller A with cache id k enqueues task G and waits in
            // FindTaskInCompletedList; caller B with k finds G and polls _dicCachedResults until A
            // stores the Result, then both return it. After success k still maps to G, so a later
            // call returns the stored Result at once without running anything; after an error or
            // timeout k is removed and the next call enqueues anew.
            return taskCacheExists ? WaitForTaskResultCaching(guid) : WaitForTaskCompletion(guid);
        }

        private static void StartWorkWithQueue()
        {
            Utils.GetInstance().LogDebug(text: "Подготавливаем \"работника\" к работе", stage: STAGE);

            Task worker = new Task(StartPerformTasks);

            try
            {
                worker.Start();
                // The inspector blocks until the worker ends; an exception escaping the worker
                // surfaces here as an AggregateException and is logged, after which the inspector
                // completes.
                worker.Wait();
            }
            catch (Exception ex)
            {
                Utils.GetInstance().LogDebug(text: $"Произошла ошибка у \"работника\":{Environment.NewLine}{ex}", stage: STAGE);
            }
            finally
            {
                if (worker != null)
                    try { worker.Dispose(); } catch (Exception) { }

                Utils.GetInstance().LogDebug(text: "\"Работник\" завершил работу", stage: STAGE);
            }
        }

        /// <summary>
        /// Добавление  задачи в очередь
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="task">Задача</param>
        /// <returns>Результат добавления задачи в очередь</returns>
        private static bool AddToQueue(Guid taskId, Task<Object> task)
        {
            try
            {
                // Blocks while the queue is full; if the queue is null or adding has been
                // completed, the exception is logged and false is returned.
                _taskQueue.Add(new Dictionary<Guid, Task<Object>>() { { taskId, task } });
            }
            catch (Exception ex)
            {
                Utils.GetInstance().LogDebug(text: $"Прозошла ошибка при добавлении задачи \"{taskId}\" в очередь:{Environment.NewLine}{ex}", stage: STAGE);
                return false;
            }

            Utils.GetInstance().LogDebug(text: $"Добавили задачу в очередь: {taskId}", stage: STAGE);

            return true;
        }

        private static Helpers.Result WaitForTaskCompletion(Guid taskId)
        {
            return FindTaskInCompletedList(taskId);
        }

        private static Helpers.Result WaitForTaskResultCaching(Guid taskId)
        {
            // Polls every 100 ms and leaves only once a Result for this Guid has been stored.
            while (true)
            {
                lock (_lockCachedResults)
                {
                    if (_dicCachedResults.TryGetValue(taskId, out var result))
                        return result;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Метод, контролирующий выполнение задач в очереди
        /// </summary>
        private static void StartPerformTasks()
        {
            // Outcomes left from a previous worker run are discarded when a new worker starts.
            ClearSubsidiaryLists();
            // TryTake without a timeout returns false at once on an empty queue, so this loop
            // keeps polling until adding is completed and the queue is empty.
            while (!_taskQueue.IsCompleted)
            {
                Dictionary<Guid, Task<Object>> dictionary;
                if (_taskQueue.TryTake(out dictionary))
                {
                    var task = dictionary.First().Value;
                    var guid = dictionary.First().Key;

                    Utils.GetInstance().LogDebug(text: $"Processing: решаем задачу: {guid}", stage: STAGE);

                    bool isExceptionCatched = false;
                    // Tasks run one at a time in queue order, since the worker waits for each
                    // before taking the next.
                    task.Start();
                    ResultCodes resultCode;
                    object result;
                    try
                    {
                        // A faulted or canceled task makes Wait throw an AggregateException, whose
                        // inner exceptions are each logged.
                        task.Wait();
                    }
                    catch (AggregateException ex)
                    {
                        isExceptionCatched = true;
                        foreach (Exception e in ex.InnerExceptions)
                        {
                            Utils.GetInstance().LogDebug(text: $"Processing: ошибки при решении задачи \"{guid}\":{Environment.NewLine}{e}", stage: STAGE);
                        }
                    }

                    result = null;
                    // Если произошла ошибка
                    if (isExceptionCatched)
                    {
                        Utils.GetInstance().LogDebug(text: $"Processing: задача \"{guid}\" не была решена", stage: STAGE);
                        lock (_lockCompletedTasks)
                            _listErrorTasks.Add(guid);
                        resultCode = ResultCodes.Error;
                    }
                    // Если задача не была выполнена в отведенное время
                    else if (task.Result == null)
                    {
                        Utils.GetInstance().LogDebug(text: $"Processing: задача \"{guid}\" не была решена - время на решение закончилось", stage: STAGE);
                        lock (_lockCompletedTasks)
                            _listTimeoutTasks.Add(guid);
                        resultCode = ResultCodes.Timeout;
                    }
                    else
                    {
                        Utils.GetInstance().LogDebug(text: $"Processing: задача \"{guid}\" решена успешно", stage: STAGE);
                        lock (_lockCompletedTasks)
                            _dicCompletedTasks.Add(guid, task.Result);
                        resultCode = ResultCodes.Success;
                        result = task.Result;
                    }

                    // Data is set only for success; the handler runs synchronously on the worker
                    // thread.
                    OnTaskFinished?.Invoke(guid, new Helpers.Result()
                    {
                        Code = resultCode,
                        Data = result
                    });
                }
            }
        }

        private static void ClearSubsidiaryLists()
        {
            lock (_lockCompletedTasks)
            {
                _dicCompletedTasks.Clear();
                _listTimeoutTasks.Clear();
                _listErrorTasks.Clear();
            }
        }

        /// <summary>
        /// Нахождение выполнившейся задачи в списке _dicCompletedTasks
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <returns>Результат поиска задачи в массиве выполнившихся задач, т.е. _dicCompletedTasks</returns>
        private static Helpers.Result FindTaskInCompletedList(Guid taskId)
        {
            ObneRen.Libs.TaskQueue.Helpers.Result result = new ObneRen.Libs.TaskQueue.Helpers.Result();
            // Polls every 10 ms until an outcome for this Guid is recorded or the queue is
            // completed and empty.
            while (!_taskQueue.IsCompleted)
            {
                lock (_lockCompletedTasks)
                {
                    if (_listTimeoutTasks.Contains(taskId) || _listErrorTasks.Contains(taskId) || _dicCompletedTasks.ContainsKey(taskId)) break;
                }
                Thread.Sleep(10);
            }

            // Each outcome collection is read and its entry removed under one lock.
            bool isCompleted, isTimeout, isError;
            object completedData;
            lock (_lockCompletedTasks)
            {
                // Checked in the order success, timeout, error, and the entry found is removed so
                // each outcome is read once; if the loop ended with none recorded, the task is
                // reported as Error.
                isCompleted = _dicCompletedTasks.TryGetValue(taskId, out completedData);
                _dicCompletedTasks.Remove(taskId);
                isTimeout = !isCompleted && _listTimeoutTasks.Remove(taskId);
                isError = !isCompleted && !isTimeout && _listErrorTasks.Remove(taskId);
            }

            if (isCompleted)
            {
                result.Code = ResultCodes.Success;
                result.Data = completedData;

                Utils.GetInstance().LogDebug(text: $"Было обнаружено успешное завершение у задачи \"{taskId}\"", stage: STAGE);
            }
            else
            {
                if (isTimeout)
                {
                    result.Code = ResultCodes.Timeout;

                    Utils.GetInstance().LogDebug(text: $"Было обнаружено завершение по таймауту у задачи \"{taskId}\"", stage: STAGE);
                }
                else if (isError)
                {
                    result.Code = ResultCodes.Error;

                    Utils.GetInstance().LogDebug(text: $"Было обнаружено завершение с ошибкой у задачи \"{taskId}\"", stage: STAGE);
                }
                else
                {
                    result.Code = ResultCodes.Error;
                    Utils.GetInstance().LogDebug(text: $"Не удалось найти задачу \"{taskId}\" ни в одном из списков", stage: STAGE);
                }

                // Non-success outcomes drop every cache id mapped to this Guid, so the next
                // AddAndWait with that id enqueues a new task.
                lock (_lockTasksCacheId)
                {
                    foreach (var keyPair in _dicTasksCacheId.Where(s => s.Value.Equals(taskId)).ToList())
                    {
                        _dicTasksCacheId.Remove(keyPair.Key);
                    }
                }
            }

            lock (_lockCachedResults)
            {
                // Всегда, когда приходит ответ (независимо от того, в кэш или нет)
                if (_dicCachedResults.ContainsKey(taskId))
                {
                    _dicCachedResults[taskId] = result;
                }
                else
                {
                    _dicCachedResults.Add(taskId, result);
                }
            }

            return result;
        }

        public static void CreateQueueIfNotExist()
        {
            if (!IsQueueExists())
            {
                CreateQueue();
            }
        }

        private static bool IsQueueExists()
        {
            // A queue whose adding is completed and which is empty counts as missing and is
            // replaced.
            if (_taskQueue == null || _taskQueue.IsCompleted)
            {
                return false;
            }

            return true;
        }

        private static void CreateQueue()
        {
            _taskQueue = new BlockingCollection<Dictionary<Guid, Task<object>>>(_taskQueueSize);
        }
    }
}
