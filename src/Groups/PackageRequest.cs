/*
 * Batches named operations into package requests to a REST endpoint and caches each answer under
 * its cache key. Callers add operations with AddToQueue and later poll GetDataNow. A worker thread
 * started by Start drains the pending list, marks those keys as waiting in the results cache,
 * splits them into chunks of at most MAX_OPERATIONS and hands each chunk to Queue as one task.
 * When Queue reports a finished task, OnTaskFinished pairs the returned items with the chunk's
 * operations by position and stores them as answered. Three separate locks guard the pending list,
 * the results cache and the map of tasks in flight.
 */
using GalnerelAddIn.Helpers;
using GalnerelAddIn.REST;
using GalnerelAddIn.REST.Helpers;
using GalnerelAddIn.REST.Helpers.ResponseParts;
using ObneRen.Libs.Com;
using ObneRen.Libs.TaskQueue;
using ObneRen.Libs.TaskQueue.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Formatting = Newtonsoft.Json.Formatting;

#pragma warning disable 1591

namespace ObneRen.Groups {
	/// <summary>
	/// One cache entry: the request, its answer, when that answer was stored, and whether a newer
	/// answer is still awaited.
	/// </summary>
	public class PackageOperation {
		public string      CacheKey { get; set; }
		public DateTime    CacheTime { get; set; }
		public bool        IsWaiting { get; set; }
		public PackageOperationRequest Request { get; set; }
		public PackageOperationResponse Result { get; set; }
	}

	/// <summary>
	/// Структура тела запроса
	/// </summary>
	[Serializable]
	public class PackageRequestData {

		/// <summary>
		/// The Order values fix the JSON body as debug_mode, then lang, then package.
		/// </summary>
		[JsonProperty("debug_mode", Order = 1)]
		public int DebugMode { get; set; }

		[JsonProperty("lang", Order = 2)]
		public string LanguageISO { get; set; } = Utils.GetInstance().GetLanguageISO();

		/// <summary>
		/// This is a public field, not a property, yet it is still written as package because of
		/// its attribute; each element contributes only its operation name and args.
		/// </summary>
		[JsonProperty("package", Order = 3)]
		public List<PackageOperationRequest> ListOfOperations;

		public PackageRequestData() {
			ListOfOperations = new List<PackageOperationRequest>();
		}

		public PackageRequestData(List<PackageOperationRequest> listOfOperations) {
			ListOfOperations = listOfOperations;
		}

	}

	/// <summary>
	/// Структура одной операции в теле запроса
	/// </summary>
	[Serializable]
	public struct PackageOperationRequest {

		/// <summary>
		/// Ключ, уникальный для каждого запроса. Используем ключ функции и её аргументы.
		/// </summary>
		[JsonIgnore]
		public string CacheKey { get; set; }

		/// <summary>
		/// Название операции.
		/// </summary>
		[JsonProperty("operation", Order = 1)]
		public string OperationName { get; set; }

		/// <summary>
		/// Список аргументов операции
		/// </summary>
		[JsonProperty("args", Order = 2)]
		public object[] Parameters { get; set; }

		/// <summary>
		/// Срок актуальности запроса.
		/// </summary>
		[JsonIgnore]
		public TimeSpan? CacheLifeTime { get; set; }

	}

	/// <summary>
	/// Структура ответа. Состоит только из двух строк resolve/reject. Режим ответа успех/ошибка определяется Code
	/// </summary>
	public struct PackageOperationResponse {
		public string               Resolve { get; set; }
		public string 	            Reject { get; set; }
		public Queue.ResultCodes Code { get; set; }
	}

	public static class PackageRequest {
		// количество одновременных операций внутри одного пакетного запроса
		private const int MAX_OPERATIONS = 200;

		/// <summary>
		/// Used when a request sets no CacheLifeTime of its own: 15 minutes.
		/// </summary>
		private static readonly TimeSpan                                       _cacheLifeTime = new TimeSpan(0, 15, 0);

		private static readonly List<PackageOperation> _listOperationsQueue = new List<PackageOperation>();
		/// <summary>
		/// Results keyed by cache key. Entries are replaced when answers or errors arrive, and they
		/// are removed only by GetDataNow on expiry or by ClearCache.
		/// </summary>
		private static readonly SortedDictionary<string, PackageOperation> _dicResults = new SortedDictionary<string, PackageOperation>();
		/// <summary>
		/// Tasks handed to Queue, by id, with the operations each carries in the order they were
		/// sent; OnTaskFinished relies on that order to pair items.
		/// </summary>
		private static readonly Dictionary<Guid, PackageOperation[]> _dicActiveTasks = new Dictionary<Guid, PackageOperation[]>();

		private static bool _isSubscribedToQueue = false;

		private static readonly object _lockOperationsQueue = new object();
		private static readonly object _lockResults = new object();
		private static readonly object _lockActiveTasks = new object();

		private static Thread                                                  _thread;
		private static CancellationTokenSource                                 _token;

		/// <summary>
		/// Subscription and thread creation each happen at most once until Stop resets them, so a
		/// Start after Stop creates a fresh token and thread.
		/// </summary>
		internal static void Start() {

			if (!_isSubscribedToQueue) {
				Queue.OnTaskFinished += OnTaskFinished;
				_isSubscribedToQueue = true;
			}
			//
			if (_thread == null) {
				_token = new CancellationTokenSource();
				_thread = new Thread(() => MakeRequest(_token)) {
					Priority = ThreadPriority.Highest
				};
				_thread.Start();
			}
		}

		internal static void Stop() {

			if (_isSubscribedToQueue) {
				Queue.OnTaskFinished -= OnTaskFinished;
				_isSubscribedToQueue = false;
			}
			//
			if (_thread != null && _thread.IsAlive && _token != null) {
				// Join blocks until MakeRequest sees the cancellation, which it checks every 250
				// ms while idle. The fields are then nulled so that Start can begin again.
				_token.Cancel();
				_thread.Join();
				_token.Dispose();
				_thread = null;
				_token = null;
			}
		}

		/// <summary>
		/// Returns a stored answer only when it is not awaiting a newer one and is younger than its
		/// lifetime. For example, an answer stored 20 minutes ago with no lifetime of its own
		/// exceeds the 15 minute default, so it is removed and null is returned. A missing or
		/// waiting key also gives null.
		/// </summary>
		internal static PackageOperationResponse? GetDataNow(string cacheKey) {
			lock (_lockResults) {
				if (_dicResults.TryGetValue(cacheKey, out var result)) {
					if (!result.IsWaiting) {
						var now = DateTime.Now;
						var ttl = (result.Request.CacheLifeTime != null && result.Request.CacheLifeTime.HasValue) ? result.Request.CacheLifeTime.Value : _cacheLifeTime;
						if (now.Subtract(result.CacheTime) < ttl) {
							return result.Result;
						}
						_dicResults.Remove(cacheKey);
					}
				}
			}
			return null;
		}

		internal static void AddToQueue(string operationName, string cacheKey, TimeSpan? cacheLifeTime, params object[] args) {
			lock (_lockOperationsQueue) {
				// A key that is already queued or in flight is not added again, so each key is
				// requested once until its answer arrives. An answered key that is queued again
				// waits from now on, so its old answer is no longer served.
				lock (_lockResults) {
					if (_listOperationsQueue.Any(s => s.CacheKey == cacheKey) || (_dicResults.TryGetValue(cacheKey, out var result) && result.IsWaiting)) {
						return;
					}
					if (result != null) {
						result.IsWaiting = true;
					}
				}
				var operation = new PackageOperation {
					CacheKey = cacheKey,
					IsWaiting = true,
					Request = new PackageOperationRequest {
						OperationName = operationName,
						Parameters = args,
						CacheKey = cacheKey,
						CacheLifeTime = cacheLifeTime
					}
				};
				_listOperationsQueue.Add(operation);
			}
		}

		internal static void ClearCache() {
			lock (_lockResults) {
				_dicResults.Clear();
			}
		}

		/// <summary>
		/// Loops until cancelled: it waits for pending operations, takes all of them at once sorted
		/// by cache key, records them as waiting and sends them in chunks. Any exception is logged
		/// and the loop goes on.
		/// </summary>
		private static void MakeRequest(CancellationTokenSource cancellationTokenSource) {
			Thread.Sleep(1000);
			while (!cancellationTokenSource.IsCancellationRequested) {
				try {
					// крутим пока нет задач в очереди
					while (_listOperationsQueue.Count == 0) {
						if (cancellationTokenSource.IsCancellationRequested) {
							return;
						}
						Thread.Sleep(250);
					}
					// подготовим данные и добавим их в очередь
					//
					PackageOperation[] operationsToGo;
					lock (_lockOperationsQueue) {
						operationsToGo = _listOperationsQueue.OrderBy(s => s.CacheKey).ToArray();
						_listOperationsQueue.Clear();
					}
					//
					lock (_lockResults) {
						foreach (var op in operationsToGo) {
							// A key that is already cached keeps its old entry, only flagged as
							// waiting, so GetDataNow stops serving it; the new operation replaces
							// that entry when its answer arrives.
							if (_dicResults.ContainsKey(op.CacheKey)) {
								_dicResults[op.CacheKey].IsWaiting = true;
							} else {
								op.IsWaiting = true;
								_dicResults.Add(op.CacheKey, op);
							}
						}
					}

					if (operationsToGo.Length <= MAX_OPERATIONS) {
						TryToAddTaskToQueue(operationsToGo);
					} else {
						// Splits the batch into chunks of at most MAX_OPERATIONS; for example, 450
						// operations become chunks of 200, 200 and 50.
						int offset = 0;
						do {
							var length = Math.Min(operationsToGo.Length - offset, MAX_OPERATIONS);
							var chunk = new PackageOperation[length];
							Array.Copy(operationsToGo, offset, chunk, 0, length);
							offset += length;
							TryToAddTaskToQueue(chunk);
						} while (offset < operationsToGo.Length);
					}
				} catch (Exception e) {
					var message = "Внутренняя ошибка при формировании пакетного запроса:" + Environment.NewLine + e.GetMessages();
					Utils.GetInstance().LogError(message, "PackageRequest Error");
				}
			}
		}

		/// <summary>
		/// When a chunk cannot be queued, each of its operations is stored at once as answered with
		/// InnerError. GetDataNow then returns that error until the entry's lifetime runs out,
		/// rather than the key staying in the waiting state.
		/// </summary>
		private static void TryToAddTaskToQueue(PackageOperation[] arrOperations) {
			try {
				if (!AddTaskToQueue(arrOperations)) {
					var now = DateTime.Now;
					// сразу выставим ошибку
					lock (_lockResults) {
						foreach (var op in arrOperations) {
							op.CacheTime = now;
							op.IsWaiting = false;
							op.Result = new PackageOperationResponse {
								Code = Queue.ResultCodes.InnerError,
							};
							if (_dicResults.ContainsKey(op.CacheKey)) {
								_dicResults[op.CacheKey] = op;
							} else {
								_dicResults.Add(op.CacheKey, op);
							}
						}
					}
				}

			} catch (Exception e) {
				var message = "Внутренняя ошибка при формировании пакетного запроса:" + Environment.NewLine + e.GetMessages();
				Utils.GetInstance().LogError(message, "PackageRequest Error");
			}
		}

		private static bool AddTaskToQueue(PackageOperation[] arrOperations) {
			try {
				// запихиваем текущие задачи из очереди в пакетный запрос
				var requestData = new PackageRequestData(arrOperations.Select(s => s.Request).ToList());
				// оборачиваем в таск
				var task = new Task<object>(() => {
					var rest = Utils.GetInstance().GetRestPackageRequestInstance();
					rest.ConnectionTimeout = 300000;
					Utils.GetInstance().LogDebug("Сериализация параметров пакетного запроса", "PackageRequest Start");
					var postBody = JsonConvert.SerializeObject(requestData, Formatting.Indented);
					Utils.GetInstance().LogDebug("Вызвана функция", "PackageRequest Start", 1);
					return rest.MakePackageRequest(postBody);
				});
				// пытаемся запихнуть таск в очередь до 5 раз
				var taskId = Guid.Empty;
				// The same task is offered up to five times (i = 0 to 4), each try under a new id.
				// The id is registered before Queue.Add, so a completion reported for it can find
				// its operations, and a refused id is unregistered before the next try.
				for (int i = 0; i <= 4; i++) {
					// создаем новый id для каждой даже повторной попытки чтоб ничего не перепутать
					taskId = Guid.NewGuid();
					lock (_lockActiveTasks) {
						_dicActiveTasks.Add(taskId, arrOperations);
					}
					if (Queue.Add(task, taskId)) {
						Utils.GetInstance().LogDebug($@"Задача ""{taskId}"" добавлена в очередь", "PackageRequest Start");
						return true;
					}
					lock (_lockActiveTasks) {
						_dicActiveTasks.Remove(taskId);
					}
				}
				// не удалось добавить в очередь после 5 попыток, выставляем задаче ошибку
				Utils.GetInstance().LogError($@"Не удалось добавить задачу ""{taskId}"" в очередь", "PackageRequest Start");
				return false;
			} catch (Exception e) {
				var message = "Внутренняя ошибка при выполнении пакетного запроса:" + Environment.NewLine + e.GetMessages();
				Utils.GetInstance().LogError(message, "PackageRequest Error");
				return false;
			}
		}

		/// <summary>
		/// Runs when Queue reports a task as done; an id not registered here is logged and ignored.
		/// </summary>
		private static void OnTaskFinished(Guid taskId, Result result) {
			// вытаскиваем задачу по которой пришёл отклик
			Utils.GetInstance().LogDebug($@"Задача ""{taskId}"" отработала. Статус: {result.Code}", "PackageRequest Finish");
			PackageOperation[] opRequested;
			lock (_lockActiveTasks) {
				if (!_dicActiveTasks.ContainsKey(taskId)) {
					Utils.GetInstance().LogError($@"Задача ""{taskId}"" отсутствует в списке ожидания", "PackageRequest Finish");
					return;
				}
				opRequested = _dicActiveTasks[taskId];
				_dicActiveTasks.Remove(taskId);
			}
			// доставляем данные до всех функций в массиве
			var responseBody = result.Data != null ? (result.Data as GalnerelAddIn.REST.Helpers.Response).Response : null;
			var items = responseBody != null ? responseBody.Items : new List<Dictionary<string, string>>();
			if (items == null) {
				Utils.GetInstance().LogError("Список items пуст", "PackageRequest Finish");
			} else if (items.Count < opRequested.Length) {
				Utils.GetInstance().LogError($@"Надстройка ожидала получить {opRequested.Length} items, но от сервера пришло {items.Count}.", "PackageRequest Finish");
			}

			var strItems = JsonConvert.SerializeObject(items, Formatting.Indented);
			Utils.GetInstance().LogDebug("Полученные items:" + Environment.NewLine + strItems, "PackageRequest Finish", 1);

			// Item i answers operation i, so with 3 operations and 2 items, the first two take
			// their resolve and reject values and keep the task's code.
			for (var i = 0; i < opRequested.Length; i++) {
				var response = new PackageOperationResponse {
					Code = result.Code
				};
				// An item missing for this position sets the code to Error and leaves Resolve and
				// Reject null; a field missing from an item is left null.
				if (items != null && items.Count > i) {
					var dicItem = items[i];
					response.Resolve = dicItem.TryGetValue("resolve", out var resolve) ? resolve : null;
					response.Reject = dicItem.TryGetValue("reject", out var reject) ? reject : null;
				} else {
					response.Code = Queue.ResultCodes.Error;
				}
				opRequested[i].Result = response;
			}

			var now = DateTime.Now;
			lock (_lockResults) {
				// Each answered operation replaces whatever entry holds its key, including an
				// older entry flagged as waiting, and is stamped with the current time so its
				// lifetime starts from the answer.
				foreach (var op in opRequested) {
					op.CacheTime = now;
					op.IsWaiting = false;
					if (_dicResults.ContainsKey(op.CacheKey)) {
						_dicResults[op.CacheKey] = op;
					} else {
						_dicResults.Add(op.CacheKey, op);
					}
				}
			}
		}
	}
}

#pragma warning restore 1591
