using ObneRen.Groups.Includes;
using ObneRen.Libs;
using ObneRen.Libs.TaskQueue;
using ExcelDna.Integration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObneRen.Groups
{
    /// <summary>
    /// Класс для реализации отложенных пакетных запросов к серверу
    /// </summary>
    public static class PackageRequest
    {
        /// <summary>
        /// Очередь на выполнение запросов
        /// </summary>
        private static List<PackageDataCache> cacheQueue = new List<PackageDataCache>();
        
        /// <summary>
        /// Словарь с результатами выполнения запросов
        /// </summary>
        private static Dictionary<string, PackageDataCache> cacheResult = new Dictionary<string, PackageDataCache>();

        /// <summary>
        /// Словарь с ожидающими результата выплнения запросами
        /// </summary>
        private static Dictionary<string, PackageDataCache> cacheWaiting = new Dictionary<string, PackageDataCache>();

        /// <summary>
        /// Время жизни кэшированных данных
        /// </summary>
        private static readonly TimeSpan _cacheLifeTime = new TimeSpan(0, 15, 0);//Кэш на 15 минут

        /// <summary>
        /// How long a caller waits for its result before it is given a timeout
        /// </summary>
        private static readonly TimeSpan _waitTimeout = new TimeSpan(0, 5, 0);

        /// <summary>
        /// Заглушка для синхронизации
        /// </summary>
        private static readonly Object _lockCacheQueue = new System.Object();//Заглушка для синхронизации

        /// <summary>
        /// Заглушка для синхронизации
        /// </summary>
        private static readonly Object _lockCacheResult = new System.Object();//Заглушка для синхронизации
        
        /// <summary>
        /// Заглушка для синхронизации
        /// </summary>
        private static readonly Object _lockCache = new System.Object();//Заглушка для синхронизации

        /// <summary>
        /// Заглушка для синхронизации
        /// </summary>
        private static readonly Object _lockTask = new System.Object();//Заглушка для синхронизации

        /// <summary>
        /// Асинхронная задача выполнения запроса к серверу в потоке
        /// </summary>
        private static Task _task;

        /// <summary>
        /// Ожидает получения результата
        /// </summary>
        /// <param name="operation"></param>
        /// <returns></returns>
        internal static PackageResponseOperation WaitResult(PackageRequestOperation operation)
        {
            // Blocks the calling thread, polling every 50 ms, until the worker stores a result
            // under this key. A key that does not reach cacheResult within _waitTimeout gives a
            // Timeout result.
            var deadline = DateTime.Now + _waitTimeout;
            while (DateTime.Now < deadline)
            {
                lock (_lockCacheResult)
                {
                    if (cacheResult.TryGetValue(operation.CacheKey, out var cache))
                    {
                        return cache.Result;
                    }
                }
                Thread.Sleep(50);
            }
            return new PackageResponseOperation() { Code = Queue.ResultCodes.Timeout };
        }

        /// <summary>
        /// Получает данные, находящиеся в кэше, если их там нет или они устарели, то возвратит null
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        internal static PackageResponseOperation GetDataNow(String cacheKey)
        {
            // The check, the read and the removal of an expired entry happen under one lock, so a
            // fresh entry stored meanwhile is not removed. An entry is returned only while it is
            // younger than _cacheLifeTime.
            lock (_lockCacheResult)
            {
                if (cacheResult.TryGetValue(cacheKey, out PackageDataCache cache))
                {
                    // CacheTime is set once for a whole batch. For example, an entry written at
                    // 10:00:00 is served until just before 10:15:00; at 10:15:00 or later it is
                    // removed, and null is returned.
                    if (DateTime.Now.Subtract(cache.CacheTime) < _cacheLifeTime)
                    {//Если разница между временем сейчас и временем выполнения запроса не больше срока кэширования, то возвращаем данные из кэша
                        return cache.Result;
                    }
                    else
                    {//Если же кэш больше срока действия, то удаляем его
                        // After removal, a later AddToQueue with the same key queues a new
                        // request.
                        cacheResult.Remove(cacheKey);
                    }
                }
            }
            //Данные еще не получены
            return null;
        }
        
        /// <summary>
        /// Добавляет запрос в очередь на выполнение
        /// </summary>
        /// <param name="operationName"></param>
        /// <param name="cacheKey"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        internal static PackageRequestOperation AddToQueue(String operationName, String cacheKey, params object[] args)
        {
            //Запускаем задачу выполнения контейнера запросов в отдельном потоке (если до этого задачи не было или она выполнена)
            lock(_lockTask)
            {
                // The worker is started again only if it is not already running or about to run.
                // MakeRequest loops forever, so in practice this branch fires once, or again after
                // the task has faulted.
                if (_task == null || (_task.Status != TaskStatus.Running && _task.Status != TaskStatus.WaitingToRun && _task.Status != TaskStatus.WaitingForActivation))
                {//Если задачи не выполняется, поставим задачу выполнения запросов
                    // The ExcelAsyncUtil.Run call only serves to start the worker. It always uses
                    // the same function name and null parameters, so Excel-DNA treats every such
                    // start as the same async call.
                    ExcelAsyncUtil.Run(nameof(PackageRequest), null, () =>
                    {//Запускаем в отдельном потоке выполнение задачи, чтобы можно было функции возвращать асинхронный результат
                        _task = Task.Run(() =>
                        {//Запускаем задачу выполнения запросов
                            return MakeRequest();
                        });
                        return _task;
                    });
                }
            }

            //Этот параметр используется для определения постановки запроса в очередь на выполнение и обнаружения уже ожидающих выполнения кэшированных данных
            PackageDataCache cacheResponse;

            // A key that is already waiting shares its request, so identical formulas produce only
            // one entry in the batch. The check and the Add below are locked together with the
            // worker's removal.
            lock (_lockCache)
            {
                if (cacheWaiting.ContainsKey(cacheKey))
                {
                    return cacheWaiting[cacheKey].Request;
                }

                //Если данные еще даже не были поставлены в очередь, то сначала создаем объект, описывающий запрос
                PackageRequestOperation operation = new PackageRequestOperation()
                {
                    OperationName = operationName,
                    CacheKey = cacheKey,
                    Parameters = args,
                };

                //Теперь создаем объект кэширования запроса к серверу и добавляем его в очередь
                cacheResponse = new PackageDataCache()
                {
                    CacheKey = cacheKey,
                    Request = operation
                };

                // The request must be registered as waiting before it is queued. Otherwise the worker
                // could finish it and try to remove a key that is not there yet.
                cacheWaiting.Add(cacheKey, cacheResponse);
            }

            lock (_lockCacheQueue)
            {//Защищено на случай, если одновременно будут вызваны две абуекции со слегка разным параметром и будет задействован код постановки в очередь запроса
                cacheQueue.Add(cacheResponse);
            }

            // The returned operation carries CacheKey, which the caller later passes to
            // WaitResult.
            return cacheResponse.Request;
        }

        /// <summary>
        /// Выполнение запросов в отдельном потоке
        /// </summary>
        /// <returns></returns>
        private static async Task MakeRequest()
        {

            // This loop never ends, so the task stays Running for the life of the add-in.
            while (true)
            {

                //Вначале подождем немного перед запуском новой пачки запросов
                await Task.Delay(1000);

                // Reading Count without the lock is only a cheap emptiness check. The real take
                // happens under the lock below.
                while (cacheQueue.Count == 0) { await Task.Delay(1000); }
                
                //Получим данные из очереди для постановки в запрос (но не более 200 запросов в одном пакете)
                List<PackageDataCache> cacheTasks;
                lock (_lockCacheQueue)
                {//Защищаемся заглушкой
                    // A batch holds at most 200 requests. For example, 450 queued requests go out
                    // as 200, then 200, then 50, each after at least a 1-second delay.
                    int maxCountTasks = Math.Min(cacheQueue.Count, 200);
                    // Copying and then removing the range under the same lock keeps requests added
                    // concurrently at the tail of the queue.
                    cacheTasks = cacheQueue.GetRange(0, maxCountTasks);
                    cacheQueue.RemoveRange(0, maxCountTasks);
                }

                //Получаем все объекты, описывающие запросы
                var data = new PackageRequestData()
                {
                    ListOfOperations = cacheTasks.Select(s => s.Request).ToList()
                };

                //Передаем асинхронные задачи в очередь для выполнения
                Task<Object> newTask = new Task<Object>(() =>
                {
                    // The REST call is wrapped in a Task handed to Queue, which runs it and
                    // returns a result code.
                    GalnerelAddIn.REST.PackageRequest restConnector = Libs.Com.Utils.GetInstance().GetRestPackageRequestInstance();

                    //Задаем таймаут на выполнения запроса
                    restConnector.ConnectionTimeout = 10000;

                    //Логгируем запрос
                    Libs.Com.Utils.GetInstance().GetLoggerInstance().Debug("Сериализация параметров пакетного запроса", "UDF Start");

                    //Подготавливаем параметры
                    String jsonParameters = JsonConvert.SerializeObject(data, Formatting.Indented);

                    //Логгируем запрос
                    Libs.Com.Utils.GetInstance().GetLoggerInstance().Debug("Вызвана функция", "UDF Start", Main.CURRENT_DEBUG_LEVEL.Production);
                    // Logs the full serialized batch, which can be up to 200 operations.
                    Libs.Com.Utils.GetInstance().GetLoggerInstance().Debug("Параметры: " + jsonParameters, "UDF Parameters");
                    
                    //Выполняем запрос
                    return restConnector.MakePackageRequest(jsonParameters);
                });

                // A null result is treated as Timeout for every request in the batch.
                Libs.TaskQueue.Helpers.Result result = Queue.AddAndWait(newTask);

                Queue.ResultCodes resultCode = (result != null) ? result.Code : Queue.ResultCodes.Timeout;
                // The server answer is matched by position, not by key. Item i belongs to
                // cacheTasks[i], so the order of ListOfOperations must match the order of
                // cacheTasks.
                GalnerelAddIn.REST.Helpers.ResponseParts.Response restResponse = (result != null && result.Data != null) ? (result.Data as GalnerelAddIn.REST.Helpers.Response).response : null;
                // A missing response becomes an empty list, so restResponseItems is never null
                // below. Every request then gets Code Error.
                List<Dictionary<string, string>> restResponseItems = (restResponse != null) ? restResponse.items : new List<Dictionary<string, string>>();

                //Логгируем звершение запроса
                Libs.Com.Utils.GetInstance().GetLoggerInstance().Debug("Функция отработала", "UDF Finish", Main.CURRENT_DEBUG_LEVEL.Production);
                Libs.Com.Utils.GetInstance().GetLoggerInstance().Debug(
                    String.Format("Результат:{0}{1}", Environment.NewLine, resultCode.ToString()), "UDF Result");

                if (restResponseItems == null)
                {
                    Libs.Com.Utils.GetInstance().GetLoggerInstance().Error("Список items пуст", "UDF Result");
                }
                else if (restResponseItems.Count < cacheTasks.Count)
                {
                    // Too few items does not abort the batch. Requests without a matching item are
                    // marked Error in the loop below.
                    Libs.Com.Utils.GetInstance().GetLoggerInstance().Error(String.Format("Надстройка ожидала получить {0} items, но от сервера пришло {1}.", cacheTasks.Count, restResponseItems.Count), "UDF Result");
                }
                
                for (Int32 i = 0; i < cacheTasks.Count; i++)
                {
                    PackageResponseOperation operationResult = new PackageResponseOperation()
                    {
                        Code = resultCode
                    };

                    if (restResponseItems != null && restResponseItems.Count > i)
                    {
                        Dictionary<String, String> response = restResponseItems[i];
                        // A "resolve" or "reject" that the server omits is left null.
                        operationResult.Resolve = response.TryGetValue("resolve", out var resolve) ? resolve : null;
                        operationResult.Reject = response.TryGetValue("reject", out var reject) ? reject : null;
                    }
                    else
                    {//Если набор результантных данных меньше количества запросов, то значит, результат какой-то запрос не обработан
                        // This overrides the batch code, even when the transport itself reported
                        // success.
                        operationResult.Code = Queue.ResultCodes.Error;
                    }

                    //После обработки передаем данные в результат выполнения запроса
                    cacheTasks[i].Result = operationResult;
                }

                //Записываем результат в кэш выполнения запросов
                lock (_lockCacheResult)
                {//Защищаемся заглушкой
                    // One timestamp for the whole batch, so the entries in a batch expire
                    // together.
                    var now = DateTime.Now;
                    foreach (var cache in cacheTasks)
                    {//Передаем время кэшированного результата
                        cache.CacheTime = now;
                        // An older entry under the same key, for example an expired one not yet
                        // removed by GetDataNow, is replaced.
                        cacheResult[cache.CacheKey] = cache;
                    }
                }

                //После обработки результатов, удаляем их из ожидающих выполнения
                lock (_lockCache)
                {//Защищаемся заглушкой
                    foreach (var cache in cacheTasks)
                    {
                        // Removed only after the result is in cacheResult, so a key is always in
                        // at least one of the two dictionaries and WaitResult cannot miss it.
                        cacheWaiting.Remove(cache.CacheKey);
                    }
                }
            }

        }//private static async Task MakeRequest()

    }//public static class PackageRequest
}
