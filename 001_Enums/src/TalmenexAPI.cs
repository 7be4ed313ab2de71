/*
 * Wraps a cloud service's HTTP and WebSocket interfaces behind one client object, with each
 * operation offered as a blocking method and an async twin. The blocking forms run the async form
 * on the thread pool and wait on its Result. The async forms build a JObject of parameters and
 * pass it through one of four Fetch helpers into RequestAPI. RequestAPI merges the parameters into
 * a copy of the shared jParams envelope, sends it, and turns every outcome into a Status/ErrMsg
 * header that the helpers check, retrying after a token renewal. One of the InitAPI overloads must
 * succeed before most calls; WSOpenConnection then starts a receive loop that raises OnWSResponse
 * and a keep-alive loop, both sharing one cancellation source and two running flags.
 */
using SellaNex.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace SellaNex {

	/// <summary>
	/// Holds the request envelope, the HTTP client, the WebSocket and the health flags that every
	/// operation reads or updates, so one instance serves one client identity at a time.
	/// </summary>
	public class TalmenexAPI : IDisposable {

		/// <summary>
		/// Handler signature for OnWSResponse; each non-keep-alive text message the receive loop
		/// gets is deserialized into a WSResponse before handlers see it.
		/// </summary>
		public delegate void WSResponseDelegate(WSResponse wsResponse);

		/// <summary>
		/// Signature for PreliminaryCheck: returning false stops a REST request or WebSocket action
		/// before anything is sent, and the out message is appended to the error text of REST
		/// replies.
		/// </summary>
		public delegate bool APICheckDelegate(out string failMessage);

		/// <summary>
		/// Base address for Endpoint.REST, and also the fallback that GetEndpointUrl returns for
		/// any unmatched endpoint value.
		/// </summary>
		private readonly string REST_URL;
		/// <summary>
		/// Used both by GetEndpointUrl for Endpoint.WEBSOCKET and directly by WSOpenConnection as
		/// the base of the connect URI.
		/// </summary>
		private readonly string WS_URL;
		/// <summary>
		/// Base address for Endpoint.DATA, which the configuration, FTP and check-list upload calls
		/// target.
		/// </summary>
		private readonly string DATA_URL;
		/// <summary>
		/// Push requests are built as this address plus "/" plus the method name, without the req
		/// query string the other endpoints get.
		/// </summary>
		private readonly string PUSH_URL;
		/// <summary>
		/// Sent as the appid form field when push notifications are activated or deactivated.
		/// </summary>
		private readonly string PUSHAPPID;

		/// <summary>
		/// OR-ed into each request's raiseException flag, so it can only switch raising on; it also
		/// makes WebSocket calls throw WSTalmenexAPIException when PreliminaryCheck fails.
		/// </summary>
		public bool MustRaiseExceptions = false;

		/// <summary>
		/// Template envelope for every request; RequestAPI and WSOpenConnection copy it before
		/// setting Method and Params, so one call's method and parameters never end up in another
		/// call's envelope.
		/// </summary>
		private readonly JObject jParams;

		/// <summary>
		/// One HttpClient carries all REST, DATA and PUSH traffic; its handler disables proxies,
		/// and Dispose releases it.
		/// </summary>
		private readonly HttpClient httpClient = null;
		/// <summary>
		/// Replaced by a fresh ClientWebSocket on each WSOpenConnection, so code that reads it
		/// always sees the socket of the latest connection attempt.
		/// </summary>
		private ClientWebSocket wsClient;
		/// <summary>
		/// Lets only one SendAsync run at a time, because the keep-alive loop and callers can send
		/// on the same socket concurrently and ClientWebSocket allows at most one send in flight.
		/// </summary>
		private readonly SemaphoreSlim wsSendLock = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Stored inside the envelope, so a token set here or replaced by RenewTokenAsync is
		/// carried by every later request; it starts as an empty string.
		/// </summary>
		public string UserToken { get { return jParams["Token"].ToString(); } set { jParams["Token"] = value; } }
		/// <summary>
		/// Written only by the InitAPIAsync overloads; like the token, it lives inside the envelope
		/// and is sent with each request.
		/// </summary>
		public string ClientId { get { return jParams["ClientId"].ToString(); } private set { jParams["ClientId"] = value; } }
		/// <summary>
		/// Parent of every per-request token: Dispose cancels it to abort requests in flight, and
		/// HttpRequestAsync replaces it once it has been cancelled.
		/// </summary>
		public CancellationTokenSource RESTCancellationTokenSrc { get; private set; }
		/// <summary>
		/// Created anew by each WSOpenConnection and read by both background loops on every pass;
		/// it stays null until the first connection attempt.
		/// </summary>
		public CancellationTokenSource WSCancellationTokenSrc { get; private set; }
		/// <summary>
		/// Optional gate run before each REST request and WebSocket action; null means no check.
		/// </summary>
		public APICheckDelegate PreliminaryCheck;

		/// <summary>
		/// Raised on the receive loop's thread; exceptions thrown by handlers are swallowed by the
		/// loop's catch, so they never stop the loop.
		/// </summary>
		public event WSResponseDelegate OnWSResponse;

		/// <summary>
		/// Set by the InitAPIAsync overloads and RenewTokenAsync, cleared by UnregisterClientAsync;
		/// RequestAPI refuses other methods while it is false.
		/// </summary>
		public bool Initialized { get; private set; } = false;
		/// <summary>
		/// Fixed at construction; RequestPollAsync sends a request only when it is
		/// CloudContext.FIRE.
		/// </summary>
		public CloudContext CurrentContext { get; private set; }

		/// <summary>
		/// Set true on a 2xx HTTP reply and false on non-2xx, cancellation or transport errors; a
		/// PreliminaryCheck failure leaves it unchanged.
		/// </summary>
		public bool IsRESTCommunicationOk { get; private set; } = false;
		/// <summary>
		/// Only WebSocket activity sets it, so it stays false until a connection is opened, even
		/// when REST works.
		/// </summary>
		public bool IsWSCommunicationOk { get; private set; } = false;
		/// <summary>
		/// The checks run in order, so a combined fault wins over a single one. Example: REST false
		/// and WS false gives REST_AND_WS_FAULT, REST true and WS false gives ONLY_WS_FAULT, which
		/// is also what a REST-only user sees before any socket is opened.
		/// </summary>
		public APIStatus LastStatus {
			get
			{
				if (!Initialized)
					return APIStatus.UNINITIALIZED;
				if (!IsRESTCommunicationOk && !IsWSCommunicationOk)
					return APIStatus.REST_AND_WS_FAULT;
				if (!IsWSCommunicationOk)
					return APIStatus.ONLY_WS_FAULT;
				if (!IsRESTCommunicationOk)
					return APIStatus.ONLY_REST_FAULT;

				return APIStatus.OK;
			} 
		}

		// Fields - WS
		public double Timeout = 20;
		/// <summary>
		/// Called by WSAbort right after the socket is aborted, on whichever thread hit the error;
		/// the default does nothing.
		/// </summary>
		public Action OnWSAbruptDisconnection = () => { return; };
		/// <summary>
		/// Sent by the keep-alive loop, and any received message that begins with this text is
		/// dropped instead of being raised as OnWSResponse.
		/// </summary>
		public string WSKeepAliveMsg = "@";
		/// <summary>
		/// Bytes read per ReceiveAsync; a longer message is assembled from several reads before it
		/// is parsed.
		/// </summary>
		public int WSResponseBufferSize = 4 * 1024;
		/// <summary>
		/// Milliseconds the keep-alive loop waits between sends: 30 * 1000 gives one keep-alive
		/// every 30 seconds.
		/// </summary>
		public int WSWaitForKeepAlive = 30 * 1000;

		// Http version
		private readonly Version HTTP_VERSION = new Version(2, 0);

		private readonly int MAX_JSON_OUTPUT_LENGTH = 5000;

		/// <summary>
		/// True only when neither background loop is still running, which keeps WSOpenConnection
		/// from starting a second pair of loops beside an old pair.
		/// </summary>
		private bool CanRunThreads => !isListenerExecuting && !isKAExecuting;

		/// <summary>
		/// Set at the start of the receive loop and cleared in its finally block.
		/// </summary>
		bool isListenerExecuting = false;
		/// <summary>
		/// Set at the start of the keep-alive loop and cleared in its finally block.
		/// </summary>
		bool isKAExecuting = false;

		/// <summary>
		/// Stores the endpoints and builds the envelope; Context becomes "fire" for
		/// CloudContext.FIRE and "intrusion" for any other value. Method and Params are
		/// placeholders that each request overwrites. No network call happens here, so one of the
		/// InitAPI overloads must follow.
		/// </summary>
		public TalmenexAPI(string rest_url, string ws_url, string data_url, string push_url, CloudContext apiContext, string node = "", string name = "", string clientIP = "", string pushAppId = "")
		{
			REST_URL = rest_url;
			WS_URL = ws_url;
			DATA_URL = data_url;
			PUSH_URL = push_url;

			jParams = new JObject {
				{ "Node", node },
				{ "Name", name },
				{ "Context", apiContext == CloudContext.FIRE ? "fire" : "intrusion" },
				{ "Method", "" },
				{ "ClientIP", clientIP },
				{ "Params", new JObject() },
				{ "ClientId", "" },
				{ "Token", "" },
			};

			// Architectural class
			CurrentContext = apiContext;

			// Http client
			httpClient = new HttpClient(new HttpClientHandler
			{
				Proxy = null,
				UseProxy = false
			});

			// WS client init
			wsClient = new ClientWebSocket();

			// Store (Push Api)
			PUSHAPPID = pushAppId;

			// Tokens
			RESTCancellationTokenSrc = new CancellationTokenSource();
		}

		/// <summary>
		/// Cancels REST work, releases the HTTP client and starts the WebSocket close in the
		/// background without waiting for it to finish.
		/// </summary>
		public void Dispose()
		{
			// Cancelling first makes requests in flight end with OperationCanceledException before
			// the client they use is disposed.
			RESTCancellationTokenSrc.Cancel();

			// REST
			httpClient.Dispose();

			// WS
			_ = Task.Run(WSCloseConnection);
		}

		/// <summary> UtilHttpRequest </summary>
		public HttpResponseMessage HttpRequest(string url, HttpMethod httpMethod, HttpContent httpContent = null)
		{
			// Blocking form of HttpRequestAsync. Like every blocking wrapper in this class, it
			// runs the async method on a thread pool thread and blocks on Result, so exceptions
			// arrive wrapped in AggregateException.
			Task<HttpResponseMessage> httpSendTask = Task.Run(async () =>
			{
				return await HttpRequestAsync(url, httpMethod, httpContent);
			});

			return httpSendTask.Result;
		}

		/// <summary>
		/// alternativeTimeout is in seconds; any negative value, the default, selects Timeout
		/// instead.
		/// </summary>
		public async Task<HttpResponseMessage> HttpRequestAsync(string url, HttpMethod httpMethod, HttpContent httpContent = null, double alternativeTimeout = -1)
		{
			// A cancelled parent would cancel every linked request token at once, so a fresh
			// source is created before linking.
			if (RESTCancellationTokenSrc == null || RESTCancellationTokenSrc.IsCancellationRequested)
				RESTCancellationTokenSrc = new CancellationTokenSource();

			// Each request has its own timeout, linked to the shared source that Dispose cancels
			using CancellationTokenSource requestTokenSrc = CancellationTokenSource.CreateLinkedTokenSource(RESTCancellationTokenSrc.Token);
			// Example: RequestSnapshotAsync passes 60, so its request may run 60 seconds instead
			// of the default 20; a negative value such as -1 picks Timeout.
			requestTokenSrc.CancelAfter(TimeSpan.FromSeconds(alternativeTimeout < 0 ? Timeout : alternativeTimeout));

			// Asks for HTTP 2.0 through HTTP_VERSION and attaches the optional body, which GET
			// requests also carry when one is given.
			HttpRequestMessage httpRequest = new HttpRequestMessage(httpMethod, url)
			{
				Version = HTTP_VERSION,
				Content = httpContent
			};

			// A timeout or a Dispose cancellation surfaces here as OperationCanceledException,
			// which RequestAPI turns into SDK_OPERATIONCANCELED.
			return await httpClient.SendAsync(httpRequest, requestTokenSrc.Token);
		}

		/// <summary>
		/// Wraps one stream as a single form-data part named by fileName; SetAvatarAsync passes
		/// "avatar". The stream is read only when the request is sent.
		/// </summary>
		private MultipartFormDataContent GetMultipartFormDataContent(Stream stream, string fileName)
		{
			MultipartFormDataContent multiPartContent = new MultipartFormDataContent();
			StreamContent streamContent = new StreamContent(stream);
			streamContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data");
			streamContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { FileName = fileName };
			multiPartContent.Add(streamContent);
			return multiPartContent;
		}

		/// <summary>
		/// Adds one part per (stream, name) pair in array order; an empty array gives a multipart
		/// body with no parts.
		/// </summary>
		private MultipartFormDataContent GetMultipartFormDataContent((Stream, string)[] files)
		{
			MultipartFormDataContent multiPartContent = new MultipartFormDataContent();
			foreach ((Stream stream, string fileName) in files)
			{
				StreamContent streamContent = new StreamContent(stream);
				streamContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data");
				streamContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data") { FileName = fileName };
				multiPartContent.Add(streamContent);
			}
			return multiPartContent;
		}

		/// <summary> The base method, that calls the rest method and returns AN ERROR (if present), OR the status and response in jObject format </summary> 
		private async Task<(JObject api, Stream data)> RequestAPI(string method,
			JObject parameters = null,
			bool raiseException = false,
			Endpoint endPoint = Endpoint.REST,
			bool isGet = true,
			HttpContent httpContent = null,
			double alternativeTimeout = -1)
		{
			// Check init
			if (!Initialized && method != "RegisterClient" && method != "Authenticate" && method != "RenewToken" && method != "activate")
				throw new TalmenexAPIEXception("API Not Initialized");

			// Remains null unless the reply has a non-text, non-JSON media type.
			Stream streamResult = null;
			// Because of the OR, MustRaiseExceptions forces raising even when the caller passed
			// false.
			raiseException |= MustRaiseExceptions;
			
			// Guarantees that "Params" is always a JSON object in the envelope, never null.
			if (parameters == null)
				parameters = new JObject();

			// Fill in parameters
			JObject jParamsRead = new JObject(jParams)
			{
				["Method"] = method,
				["Params"] = parameters
			};
			
			// Every branch below assigns it, including each catch, so the method always returns a
			// header object.
			JObject jResult;
			
			// Check
			if (PreliminaryCheck != null && !PreliminaryCheck(out string failMessage))
			{
				// The request is never sent here, so no HTTP status is involved and the REST
				// health flag keeps its last value.
				jResult = MakeJObjectHeader(ErrorCode.SDK_PRELIMINARYFAILED, "API REST EXCEPTION: Preliminary Failed. " + failMessage);

				if (raiseException)
					throw new RESTTalmenexAPIException(jResult);

				// A preliminary failure returns no stream.
				return (jResult, null);
			}

			// Stays null if sending throws; the catch blocks below build the header instead.
			HttpResponseMessage httpResponseMessage = null;

			// Non-push endpoints get the whole compact envelope URL-encoded into the req query
			// string, even for POST; push endpoints get only the method name in the path, so the
			// envelope, including the token, is not sent and push calls pass their data in the
			// form body.
			try
			{
				// Send
				if (endPoint != Endpoint.PUSH)
					httpResponseMessage = await HttpRequestAsync(GetEndpointUrl(endPoint) + "?req=" + HttpUtility.UrlEncode(jParamsRead.ToString(Formatting.None)), isGet ? HttpMethod.Get : HttpMethod.Post, httpContent, alternativeTimeout);
				else
					httpResponseMessage = await HttpRequestAsync(GetEndpointUrl(endPoint) + "/" + method, isGet ? HttpMethod.Get : HttpMethod.Post, httpContent, alternativeTimeout);

				// Check http exceptions
				if (httpResponseMessage.IsSuccessStatusCode)
				{
					// Marks REST healthy on any 2xx, even when the body later reports an
					// application error in its Status.
					IsRESTCommunicationOk = true;

					// The reply's media type decides how the body is read.
					string mediaType = httpResponseMessage.Content.Headers.ContentType.MediaType;

					// Json
					if (mediaType.Contains("text") || mediaType.Contains("json"))
					{
						// A text or JSON body must be a single JSON object; the server's Status
						// and ErrMsg fields become the header.
						jResult = JObject.Parse(await httpResponseMessage.Content.ReadAsStringAsync());

						// Use same headers
						if (endPoint == Endpoint.PUSH)
						{
							// The push service replies with lowercase status and errmsg, so they
							// are copied to the capitalized keys that ReplyHeader deserialization
							// and HasError read.
							jResult["Status"] = jResult["status"];
							jResult["ErrMsg"] = jResult["errmsg"];
						}
					}
					// Binary
					else
					{
						// A binary reply has no JSON header, so a NOERROR header is built locally
						// to pass the helpers' checks.
						jResult = MakeJObjectHeader(ErrorCode.NOERROR, "Data Response");
						// The stream is returned to the caller, who then owns it; the response is
						// not disposed here.
						streamResult = await httpResponseMessage.Content.ReadAsStreamAsync();
					}
				}
				else
				{
					// A non-2xx status counts as a REST fault.
					IsRESTCommunicationOk = false;

					// Example: a 404 reply gives the message "API REST EXCEPTION: Response
					// unsuccessful. Status (404): Not Found".
					jResult = MakeJObjectHeader(ErrorCode.SDK_HTTPUNSUCCESSFUL, "API REST EXCEPTION: Response unsuccessful. Status (" + (int)httpResponseMessage.StatusCode + "): " + httpResponseMessage.ReasonPhrase);

					if (raiseException)
						throw new RESTTalmenexAPIException(jResult);
				}
			}
			catch (OperationCanceledException)
			{
				// Covers both the per-request timeout from CancelAfter and cancellation of the
				// shared source by Dispose.
				IsRESTCommunicationOk = false;

				// Callers cannot tell a timeout from a Dispose cancellation; both get
				// SDK_OPERATIONCANCELED.
				jResult = MakeJObjectHeader(ErrorCode.SDK_OPERATIONCANCELED, "API REST EXCEPTION: Operation Canceled.");

				if (raiseException)
					throw new RESTTalmenexAPIException(jResult);
			}
			catch (HttpRequestException e)
			{
				// Transport failures such as DNS or connection errors end here, and e.Message is
				// kept in the error text.
				IsRESTCommunicationOk = false;

				jResult = MakeJObjectHeader(ErrorCode.SDK_HTTPREQUESTFAILED, "API EXCEPTION: Http Request. " + e.Message);

				if (raiseException)
					throw new RESTTalmenexAPIException(jResult);
			}
			catch (AggregateException)
			{
				// Grouped failures are mapped to the same code as single transport failures, with
				// a fixed message.
				IsRESTCommunicationOk = false;

				jResult = MakeJObjectHeader(ErrorCode.SDK_HTTPREQUESTFAILED, "API REST EXCEPTION: Aggregate.");

				if (raiseException)
					throw new RESTTalmenexAPIException(jResult);
			}

			// On success jResult is the server header; for binary replies the stream travels
			// beside the local NOERROR header.
			return (jResult, streamResult);
		}

		#region Fetch types methods
		// Simple array return
		private async Task<(ReplyHeader replyHeader, T[] value)> FetchDataArray<T>(string method, 
			JObject parameters = null, 
			bool raiseException = false, 
			Endpoint endPoint = Endpoint.REST, 
			bool isGet = true, 
			HttpContent httpContent = null, 
			bool toNormalize = false)
		{
			// Request data
			JObject jData = (await RequestAPI(method, parameters, raiseException, endPoint, isGet, httpContent)).api;
			// The whole reply is deserialized as a ReplyHeader, so extra fields like Data are
			// ignored at this step.
			ReplyHeader header = JsonConvert.DeserializeObject<ReplyHeader>(jData.ToString(Formatting.None));

			// Check Token
			if (header.StatusCode == ErrorCode.TOKENEXPIRED)
			{
				// Try to renew
				if (await RenewTokenAsync())
					// Retry
					return await FetchDataArray<T>(method, parameters, raiseException, endPoint, isGet, httpContent, toNormalize);

				// Don't raise exception here, return
				return (header, null);
			}

			// Runs after the token check, so an expired token is handled by renewal and never
			// reaches this raise path.
			if (HasError(jData))
			{
				if (raiseException)
					throw new RESTTalmenexAPIException(jData);

				return (header, null);
			}

			// toNormalize passes Data through SellaNexHelper.FlattenArrays first; only
			// GetDevicesExtendedAsync sets it. A Data that is not a JSON container becomes null
			// and yields a null array.
			JContainer data = toNormalize ?
				SellaNexHelper.FlattenArrays(jData.SelectToken("Data")) as JContainer :
				jData.SelectToken("Data") as JContainer;

			// A missing or scalar Data is not an error: the server header comes back with a null
			// array.
			if (data != null)
			{
				// A JSON object in Data is also treated as no result.
				if (data is JArray array)
				{
					// An empty JSON array gives a zero-length array, not null.
					T[] ret = new T[array.Count];

					try
					{
						// Strings take a separate path because JToken.ToString on a string value
						// yields the bare text without quotes, which DeserializeObject<string>
						// could not parse; Convert.ChangeType reads the value through JValue's
						// IConvertible instead.
						if (typeof(T) != typeof(string))
						{
							// Each element is re-serialized and deserialized on its own. Example:
							// CountActiveEventsAsync uses uint, so an element 5 becomes the text
							// "5" and then the value 5.
							for (int i = 0; i < array.Count; i++)
								ret[i] = JsonConvert.DeserializeObject<T>(array[i].ToString());
						}
						else
						{
							for (int i = 0; i < array.Count; i++)
								ret[i] = (T)Convert.ChangeType(array[i], typeof(string));
						}

						return (header, ret);
					}
					catch (JsonException e)
					{
						// One bad element discards the whole array and replaces the server header
						// with a local SDK_JSONPARSINGFAILED header that carries the parser's
						// message.
						return (JsonConvert.DeserializeObject<ReplyHeader>(MakeJObjectHeader(ErrorCode.SDK_JSONPARSINGFAILED, e.Message).ToString()), null);
					}
				}
				else
					return (header, null);
			}

			// Exception but continue
			else
				return (header, null);
		}

		// return
		private async Task<(ReplyHeader replyHeader, T value)> FetchData<T>(string method,
			JObject parameters = null,
			bool immediate = false,
			bool raiseException = false,
			Endpoint endPoint = Endpoint.REST,
			bool isGet = true,
			HttpContent httpContent = null)
		{
			// Request data
			JObject jData = (await RequestAPI(method, parameters, raiseException, endPoint, isGet, httpContent)).api;
			// Same header step as FetchDataArray; the result value is only read after the token
			// and error checks.
			ReplyHeader header = JsonConvert.DeserializeObject<ReplyHeader>(jData.ToString(Formatting.None));

			// Check Token
			if (header.StatusCode == ErrorCode.TOKENEXPIRED)
			{
				// Try to renew
				if (await RenewTokenAsync())
					// Retry
					return await FetchData<T>(method, parameters, immediate, raiseException, endPoint, isGet, httpContent);

				// Don't raise exception here, return
				return (header, default);
			}

			// With raising off, an application error returns default(T), such as 0 for uint or
			// null for reference types.
			if (HasError(jData))
			{
				if (raiseException)
					throw new RESTTalmenexAPIException(jData);

				return (header, default);
			}

			// The false argument makes a missing Data return null instead of throwing.
			JToken data = jData.SelectToken("Data", false);

			if (data != null)
			{
				// immediate is for scalar results: string, bool, uint and DateTime callers pass
				// true.
				if (!immediate)
				{
					try
					{
						// Non-immediate results are re-serialized and deserialized as T; methods
						// that only need the header use object here and discard the value.
						return (header, JsonConvert.DeserializeObject<T>(data.ToString()));
					}
					catch (JsonException e)
					{
						// A parse failure swaps the server header for a local
						// SDK_JSONPARSINGFAILED header.
						return (JsonConvert.DeserializeObject<ReplyHeader>(MakeJObjectHeader(ErrorCode.SDK_JSONPARSINGFAILED, e.Message).ToString()), default);
					}
				}
				else
				{
					// Convert.ChangeType relies on Data being a scalar JValue, which implements
					// IConvertible. Example: a Data of true with T bool yields true.
					return (header, (T)Convert.ChangeType(data, typeof(T)));
				}
			}

			// Exception but continue
			else
				return (header, default);
		}

		// Stream
		private async Task<(ReplyHeader replyHeader, Stream data)> FetchBinary<T>(string method,
			JObject parameters = null,
			bool raiseException = false,
			Endpoint endPoint = Endpoint.REST,
			bool isGet = true,
			HttpContent httpContent = null, 
			double alternativeTimeout = -1)
		{
			// Request data

			(JObject jData, Stream stream) = await RequestAPI(method, parameters, raiseException, endPoint, isGet, httpContent, alternativeTimeout);
			// Binary replies carry the locally built NOERROR header, so this step succeeds for
			// them as well.
			ReplyHeader header = JsonConvert.DeserializeObject<ReplyHeader>(jData.ToString(Formatting.None));


			// Check Token
			if (header.StatusCode == ErrorCode.TOKENEXPIRED)
			{
				// Try to renew
				if (await RenewTokenAsync())
					// Retry
					return await FetchBinary<T>(method, parameters, raiseException, endPoint, isGet, httpContent, alternativeTimeout);

				// Don't raise exception here, return
				return (header, null);
			}

			// Server-side errors returned as JSON end here with no stream.
			if (HasError(jData))
			{
				if (raiseException)
					throw new RESTTalmenexAPIException(jData);

				return (header, null);
			}

			// A successful JSON reply, such as one without a binary body, returns a null stream
			// beside a clean header.
			return (header, stream);
		}

		// Keep JObject: data
		private async Task<(ReplyHeader replyHeader, JToken data)> FetchJData(string method,
			JObject parameters = null,
			bool raiseException = false,
			Endpoint endPoint = Endpoint.REST,
			bool isGet = true,
			HttpContent httpContent = null)
		{
			// Request data
			JObject jData = (await RequestAPI(method, parameters, raiseException, endPoint, isGet, httpContent)).api;
			// Unlike the other helpers, the renewal below is skipped when the method is RenewToken
			// itself, so a renewal that reports an expired token cannot call RenewTokenAsync again
			// and recurse.
			ReplyHeader header = JsonConvert.DeserializeObject<ReplyHeader>(jData.ToString(Formatting.None));

			// Check Token
			if (header.StatusCode == ErrorCode.TOKENEXPIRED)
			{
				// Try to renew
				if (method != "RenewToken" && await RenewTokenAsync())
					// Retry
					return await FetchJData(method, parameters, raiseException, endPoint, isGet, httpContent);

				// Don't raise exception here, return
				return (header, null);
			}

			// The same error gate as the typed helpers, after token handling.
			if (HasError(jData))
			{
				if (raiseException)
					throw new RESTTalmenexAPIException(jData);

				return (header, null);
			}

			// The Data token is returned raw for callers that read single fields from it.
			JToken data = jData.SelectToken("Data", false);

			if (data != null)
			{
				return (header, data);
			}

			// Exception but continue
			else
				return (header, null);
		}
		#endregion

		/// <summary>
		/// Only the low 16 bits of Status mark an error, so values in the upper bits pass. Example:
		/// 0x00030000 masks to 0, no error; 10 masks to 10, an error.
		/// </summary>
		private bool HasError(JObject result)
		{
			return ((uint)result.SelectToken("Status") & 0xFFFF) != 0;
		}

		/// <summary>
		/// Builds a header with the Status and ErrMsg keys that HasError and ReplyHeader
		/// deserialization read, so local failures look like server replies; ts is the local time.
		/// </summary>
		public static JObject MakeJObjectHeader(ErrorCode code, string message)
		{
			return new JObject
			{
				{ "Status", (int)code },
				{ "ErrMsg", message },
				{ "ts",  DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local) }
			};
		}

		/// <summary>
		/// Maps the endpoint choice to its base address.
		/// </summary>
		private string GetEndpointUrl(Endpoint endpoint)
		{
			string url;
			switch (endpoint)
			{
				case Endpoint.REST: url = REST_URL; break;
				case Endpoint.WEBSOCKET: url = WS_URL; break;
				case Endpoint.DATA: url = DATA_URL; break;
				case Endpoint.PUSH: url = PUSH_URL; break;
				// Unmatched enum values fall back to the REST address.
				default: url = REST_URL; break;
			}

			return url;
		}

		#region Init

		// Init the api directly using a clientid and a token
		public bool InitAPI(string clientId, string token)
		{
			// Blocking wrapper; RequestAPI lets Authenticate through before initialization, which
			// this path depends on.
			Task<bool> res = Task.Run(async () =>
			{
				return await InitAPIAsync(clientId, token);
			});

			return res.Result;
		}

		// Init the api using a clientid and a token
		public async Task<bool> InitAPIAsync(string clientId, string token)
		{
			// Credentials go into the envelope before authenticating, because the Authenticate
			// request sends them from there.
			ClientId = clientId;
			UserToken = token;

			(_, bool success, _) = await AuthenticateAsync();

			// Also clears Initialized when authentication fails, even after an earlier success.
			return Initialized = success;
		}

		// Init the api by registering the client
		public (ReplyHeader replyHeader, bool success) InitAPI(string username, string password, string clientId, string clientName, string clientInfo, string clientApp, string clientVersion, string clientPlatform, APIRole? role = null, int? brand = null)
		{
			// Blocking form of the registration path; waits on the thread pool task like the other
			// wrappers.
			Task<(ReplyHeader, bool)> res = Task.Run(async () =>
			{
				return await InitAPIAsync(username, password, clientId, clientName, clientInfo, clientApp, clientVersion, clientPlatform, role, brand);
			});

			return res.Result;
		}

		// Init the api by registering the client
		public async Task<(ReplyHeader replyHeader, bool success)> InitAPIAsync(string username, string password, string clientId, string clientName, string clientInfo, string clientApp, string clientVersion, string clientPlatform, APIRole? role = null, int? brand = null)
		{
			// Stored in the envelope too, so the RegisterClient request and every later one carry
			// it.
			ClientId = clientId;

			// Null role or brand are sent as JSON nulls; the role enum goes over the wire as its
			// integer value.
			JObject parameters = new JObject
			{
				{ "Username", username },
				{ "Password", password },
				{ "ClientId", clientId },
				{ "ClientName", clientName },
				{ "ClientInfo", clientInfo },
				{ "ClientApp", clientApp },
				{ "ClientVersion", clientVersion },
				{ "ClientPlatform", clientPlatform },
				{ "Role", (int?)role },
				{ "Brand", brand },
			};

			(ReplyHeader replyHeader, JToken data) = await FetchJData("RegisterClient", parameters);

			// A failed registration leaves the instance uninitialized and keeps the existing
			// token.
			if (!replyHeader.Successful)
				return (replyHeader, Initialized = false);

			// The token from Data.Token replaces the envelope token, so later requests are
			// authenticated with it.
			UserToken = (string)data.SelectToken("Token");

			return (replyHeader, Initialized = true);
		}

		#endregion

		/// <summary>
		/// Each read of this property makes a network call and blocks until it finishes.
		/// </summary>
		public (ReplyHeader replyHeader, RegisteredClientData[] RegisteredClients) UserRegisteredClients
		{
			get
			{
				Task<(ReplyHeader, RegisteredClientData[])> res = Task.Run(async () =>
				{
					return await GetUserRegisteredClientsAsync();
				});

				return res.Result;
			}
		}
		/// <summary>
		/// Sends GetUserRegisteredClients without parameters and reads Data as an array of
		/// RegisteredClientData.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, RegisteredClientData[] RegisteredClients)> GetUserRegisteredClientsAsync()
		{
			return await FetchDataArray<RegisteredClientData>("GetUserRegisteredClients");
		}

		/// <summary>
		/// Blocking property: every read queries the server again.
		/// </summary>
		public (ReplyHeader replyHeader, APIVersion Version) APIVersion
		{
			get
			{
				Task<(ReplyHeader, APIVersion)> res = Task.Run(async () =>
				{
					return await GetAPIVersionAsync();
				});

				return res.Result;
			}
		}
		/// <summary>
		/// Reads Data as one APIVersion object through FetchData.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, APIVersion Version)> GetAPIVersionAsync()
		{
			return await FetchData<APIVersion>("GetAPIVersion");
		}

		/// <summary>
		/// Blocking property: every read fetches the user again.
		/// </summary>
		public (ReplyHeader replyHeader, User User) UserInfo
		{
			get
			{
				Task<(ReplyHeader, User)> res = Task.Run(async () =>
				{
					return await GetUserInfoAsync();
				});

				return res.Result;
			}
		}
		/// <summary>
		/// Reads Data as a User object.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, User User)> GetUserInfoAsync()
		{
			return await FetchData<User>("GetUserInfo");
		}

		/// <summary>
		/// Blocking form of SetUserInfoAsync.
		/// </summary>
		public ReplyHeader SetUserInfo(User user)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await SetUserInfoAsync(user);
			});

			return res.Result;
		}

		/// <summary>
		/// The user object is serialized with JObject.FromObject, so its JSON property names become
		/// the parameter names; only the header is kept.
		/// </summary>
		public async Task<ReplyHeader> SetUserInfoAsync(User user)
		{
			(ReplyHeader replyHeader, _) = await FetchData<object>("SetUserInfo", JObject.FromObject(user));
			return replyHeader;
		}

		/// <summary>
		/// Reading this property authenticates against the server each time, blocking the caller.
		/// </summary>
		public (ReplyHeader replyHeader, bool status, (APIRole role, uint TTL) role_ttl) Authenticate
		{
			get
			{
				Task<(ReplyHeader, bool status, (APIRole role, uint TTL) role_ttl)> res = Task.Run(async () =>
				{
					return await AuthenticateAsync();
				});

				return res.Result;
			}
		}
		/// <summary>
		/// Uses the envelope's current ClientId and Token, and is one of the four methods
		/// RequestAPI allows before initialization.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, bool status, (APIRole role, uint TTL) role_ttl)> AuthenticateAsync()
		{
			(ReplyHeader replyHeader, JToken jData) = await FetchJData("Authenticate");

			// Success is tested by comparing StatusCode with NOERROR.
			if (replyHeader.StatusCode == ErrorCode.NOERROR)
			{
				// Role arrives as an integer and is cast to APIRole; TTL is read as an unsigned
				// number.
				APIRole role = (APIRole)(int)jData.SelectToken("Role");
				uint ttl = (uint)jData.SelectToken("TTL");

				return (replyHeader, true, (role, ttl));
			}

			// On failure the role is UNDEFINED and the TTL is 0.
			return (replyHeader, false, (APIRole.UNDEFINED, 0));
		}

		/// <summary>
		/// Blocking form of AuthenticateUserAsync.
		/// </summary>
		public (ReplyHeader replyHeader, string token) AuthenticateUser(string username, string password, int? brand = null)
		{
			Task<(ReplyHeader, string)> res = Task.Run(async () =>
			{
				return await AuthenticateUserAsync(username, password, brand);
			});

			return res.Result;
		}

		/// <summary>
		/// AuthenticateUser is not in RequestAPI's list of methods allowed before initialization,
		/// so it throws TalmenexAPIEXception until the instance is initialized.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, string token)> AuthenticateUserAsync(string username, string password, int? brand = null)
		{
			JObject parameters = new JObject
			{
				{ "Username", username },
				{ "Password", password },
				{ "Brand", brand }
			};

			// immediate true reads the token as a scalar string; it is only returned, and
			// UserToken keeps its value.
			return await FetchData<string>("AuthenticateUser", parameters, true);
		}

		// returns false if already expired
		public bool RenewToken()
		{
			// Blocking form of RenewTokenAsync.
			Task<bool> res = Task.Run(async () =>
			{
				return await RenewTokenAsync();
			});

			return res.Result;
		}

		/// <summary>
		/// Called by the fetch helpers whenever a reply reports TOKENEXPIRED; any exception,
		/// including raised API exceptions, becomes false, so this method never throws.
		/// </summary>
		public async Task<bool> RenewTokenAsync()
		{
			try
			{
				(ReplyHeader replyHeader, JToken data) = await FetchJData("RenewToken");

				// A failed renewal marks the instance uninitialized, which stops later requests in
				// RequestAPI.
				if (!replyHeader.Successful)
					return Initialized = false;

				// The new token replaces the old one in the envelope before the helper retries the
				// original request.
				UserToken = (string)data.SelectToken("Token");

				return Initialized = true;
			}
			catch
			{
				return Initialized = false;
			}
		}

		/// <summary>
		/// Blocking form of UnregisterClientAsync.
		/// </summary>
		public ReplyHeader UnregisterClient()
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await UnregisterClientAsync();
			});

			return res.Result;
		}

		/// <summary>
		/// Initialized is cleared whatever the reply says, so further requests throw until the
		/// instance is initialized again.
		/// </summary>
		public async Task<ReplyHeader> UnregisterClientAsync()
		{
			(ReplyHeader replyHeader, _) = await FetchJData("UnregisterClient");

			Initialized = false;

			return replyHeader;
		}

		#region Intrusion


		/// <summary>
		/// Blocking form of AuthenticateTokenAsync.
		/// </summary>
		public (ReplyHeader replyHeader, JWTData jwt) AuthenticateToken( string jwt)
		{
			Task<(ReplyHeader, JWTData)> res = Task.Run(async () =>
			{
				return await AuthenticateTokenAsync(jwt);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the JWT string as a parameter and reads Data as a JWTData object.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, JWTData jwt)> AuthenticateTokenAsync(string jwt)
		{
			JObject parameters = new JObject
			{
				{ "JWT", jwt },
			};

			return await FetchData<JWTData>("AuthenticateToken", parameters);
		}

		/// <summary>
		/// Blocking property: each read fetches the device list again.
		/// </summary>
		public (ReplyHeader replyHeader, InstrusionDevice[] devices) Devices
		{
			get
			{
				Task<(ReplyHeader, InstrusionDevice[])> res = Task.Run(async () =>
				{
					return await GetDevicesAsync();
				});

				return res.Result;
			}
		}

		/// <summary>
		/// Reads Data as an array of InstrusionDevice.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, InstrusionDevice[] devices)> GetDevicesAsync()
		{
			return await FetchDataArray<InstrusionDevice>("GetDevices");
		}

		/// <summary>
		/// Blocking form of GetDeviceUsersAsync.
		/// </summary>
		public (ReplyHeader replyHeader, DeviceUser[] Users) GetDeviceUsers(uint systemId)
		{
			Task<(ReplyHeader, DeviceUser[])> res = Task.Run(async () =>
			{
				return await GetDeviceUsersAsync(systemId);
			});

			return res.Result;
		}

		/// <summary>
		/// systemId is sent under the name DeviceId.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, DeviceUser[] Users)> GetDeviceUsersAsync(uint systemId)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId }
			};

			return await FetchDataArray<DeviceUser>("GetDeviceUsers", parameters);
		}

		/// <summary>
		/// Blocking property: each read fetches all customers.
		/// </summary>
		public (ReplyHeader replyHeader, Customer[] customers) Customers
		{
			get
			{
				Task<(ReplyHeader, Customer[])> res = Task.Run(async () =>
				{
					return await GetCustomersAsync();
				});

				return res.Result;
			}
		}

		/// <summary>
		/// Calls GetCustomers with no filter.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Customer[] customers)> GetCustomersAsync()
		{
			return await FetchDataArray<Customer>("GetCustomers");
		}

		/// <summary>
		/// Blocking form of the filtered GetCustomersAsync.
		/// </summary>
		public (ReplyHeader replyHeader, Customer[] customers) GetCustomers(uint customerId)
		{
			Task<(ReplyHeader, Customer[])> res = Task.Run(async () =>
			{
				return await GetCustomersAsync(customerId);
			});

			return res.Result;
		}

		/// <summary>
		/// Same server method as the unfiltered overload, narrowed by CustomerId; the result is
		/// still an array.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Customer[] customers)> GetCustomersAsync(uint customerId)
		{
			JObject parameters = new JObject
			{
				{ "CustomerId", customerId }
			};

			return await FetchDataArray<Customer>("GetCustomers", parameters);
		}
		#endregion

		#region Fire
		/// <summary>
		/// Kept for callers of the older device call; it blocks like the other properties.
		/// </summary>
		[Obsolete("Use GetDevicesExtended instead")]
		public (ReplyHeader replyHeader, FireDevice[] devices) FireDevices
		{
			get
			{
				Task<(ReplyHeader, FireDevice[])> res = Task.Run(async () =>
				{
					return await GetFireDevicesAsync();
				});

				return res.Result;
			}
		}

		/// <summary>
		/// Reads Data as an array of FireDevice.
		/// </summary>
		[Obsolete("Use GetDevicesExtended instead")]
		public async Task<(ReplyHeader replyHeader, FireDevice[] devices)> GetFireDevicesAsync()
		{
			return await FetchDataArray<FireDevice>("GetFireDevices");
		}

		#endregion

		/// <summary>
		/// Blocking form of SetCustomerAsync.
		/// </summary>
		public (ReplyHeader replyHeader, uint customerId) SetCustomer(Customer customer)
		{
			Task<(ReplyHeader, uint)> res = Task.Run(async () =>
			{
				return await SetCustomerAsync(customer);
			});

			return res.Result;
		}

		/// <summary>
		/// The customer is sent as its serialized properties; the numeric id in Data is
		/// deserialized as uint.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, uint customerId)> SetCustomerAsync(Customer customer)
		{
			return await FetchData<uint>("SetCustomer", JObject.FromObject(customer));
		}

		/// <summary>
		/// Blocking form of DeleteCustomerAsync that takes a Customer.
		/// </summary>
		public ReplyHeader DeleteCustomer(Customer customer)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await DeleteCustomerAsync(customer);
			});

			return res.Result;
		}

		/// <summary>
		/// Only the customer's Id is sent.
		/// </summary>
		public async Task<ReplyHeader> DeleteCustomerAsync(Customer customer)
		{
			JObject parameters = new JObject
			{
				{ "CustomerId", customer.Id }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("DeleteCustomer", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of DeleteCustomerAsync that takes an id.
		/// </summary>
		public ReplyHeader DeleteCustomer(uint customerId)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await DeleteCustomerAsync(customerId);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the same request as the Customer overload, using the id directly.
		/// </summary>
		public async Task<ReplyHeader> DeleteCustomerAsync(uint customerId)
		{
			JObject parameters = new JObject
			{
				{ "CustomerId", customerId }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("DeleteCustomer", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of GetCalendarEventsAsync.
		/// </summary>
		public (ReplyHeader replyHeader, CalendarEvent[] calendarEvents) GetCalendarEvents(DateTime? fromDate = null, DateTime? toDate = null, string searchKey = "")
		{
			Task<(ReplyHeader, CalendarEvent[])> res = Task.Run(async () =>
			{
				return await GetCalendarEventsAsync(fromDate, toDate, searchKey);
			});

			return res.Result;
		}

		/// <summary>
		/// Each filter is added only when given, so an empty call sends an empty Params object.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, CalendarEvent[] calendarEvents)> GetCalendarEventsAsync(DateTime? fromDate = null, DateTime? toDate = null, string searchKey = "")
		{
			JObject parameters = new JObject();
			if (fromDate != null)
			{
				// The "O" format is the round-trip ISO 8601 form and keeps the Kind offset of the
				// DateTime.
				parameters["StartDate"] = ((DateTime)fromDate).ToString("O");
			}
			if (toDate != null)
			{
				parameters["EndDate"] = ((DateTime)toDate).ToString("O");
			}
			// Null and empty search keys are both left out of the request.
			if ((searchKey ?? "") != "")
			{
				parameters["Search"] = searchKey;
			}

			return await FetchDataArray<CalendarEvent>("GetCalendarEvents", parameters);
		}

		/// <summary>
		/// Blocking form of DeleteCalendarEventAsync.
		/// </summary>
		public ReplyHeader DeleteCalendarEvent(uint calendarEventId)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await DeleteCalendarEventAsync(calendarEventId);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the id as CalendarEventId; only the header is returned.
		/// </summary>
		public async Task<ReplyHeader> DeleteCalendarEventAsync(uint calendarEventId)
		{
			JObject parameters = new JObject
			{
				{ "CalendarEventId", calendarEventId }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("DeleteCalendarEvent", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of SetCalendarEventAsync.
		/// </summary>
		public (ReplyHeader replyHeader, uint calendarEventId) SetCalendarEvent(CalendarEvent calendarEvent)
		{
			Task<(ReplyHeader, uint)> res = Task.Run(async () =>
			{
				return await SetCalendarEventAsync(calendarEvent);
			});

			return res.Result;
		}

		/// <summary>
		/// The event is serialized with JObject.FromObject; Data is read as the uint id of the
		/// saved event.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, uint calendarEventId)> SetCalendarEventAsync(CalendarEvent calendarEvent)
		{
			return await FetchData<uint>("SetCalendarEvent", JObject.FromObject(calendarEvent));
		}

		// The agenda's schedules and tasks (CalendarPage's agenda): T is the app's schedule or task, sent and read as it is
		public async Task<(ReplyHeader replyHeader, T[] schedules)> GetSchedulesAsync<T>(DateTime fromDate, DateTime toDate)
		{
			// Both dates are required and sent as StartDate and EndDate by AgendaDates.
			return await FetchDataArray<T>("GetSchedules", AgendaDates(fromDate, toDate));
		}

		/// <summary>
		/// Any object is serialized as given; immediate true reads the returned id as a string
		/// scalar.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, string scheduleId)> SetScheduleAsync(object schedule)
		{
			return await FetchData<string>("SetSchedule", JObject.FromObject(schedule), true);
		}

		/// <summary>
		/// Sends the id under the key Id and keeps only the header.
		/// </summary>
		public async Task<ReplyHeader> DeleteScheduleAsync(string scheduleId)
		{
			(ReplyHeader replyHeader, _) = await FetchJData("DeleteSchedule", new JObject { { "Id", scheduleId } });

			return replyHeader;
		}

		/// <summary>
		/// Same date window as GetSchedulesAsync, sent to GetTasks.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, T[] tasks)> GetTasksAsync<T>(DateTime fromDate, DateTime toDate)
		{
			return await FetchDataArray<T>("GetTasks", AgendaDates(fromDate, toDate));
		}

		/// <summary>
		/// Like SetScheduleAsync, returns the id as a string.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, string taskId)> SetTaskAsync(object task)
		{
			return await FetchData<string>("SetTask", JObject.FromObject(task), true);
		}

		/// <summary>
		/// Shared date window for the agenda calls, formatted with the round-trip "O" pattern.
		/// </summary>
		private JObject AgendaDates(DateTime fromDate, DateTime toDate)
		{
			return new JObject
			{
				{ "StartDate", fromDate.ToString("O") },
				{ "EndDate", toDate.ToString("O") }
			};
		}

		/// <summary>
		/// Blocking property: each read fetches the sound preferences again.
		/// </summary>
		public (ReplyHeader replyHeader, SoundPref[] preferences) SoundPrefs
		{
			get
			{
				Task<(ReplyHeader, SoundPref[])> res = Task.Run(async () =>
				{
					return await GetSoundPrefsAsync();
				});

				return res.Result;
			}
		}

		/// <summary>
		/// Reads Data as an array of SoundPref.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, SoundPref[] preferences)> GetSoundPrefsAsync()
		{
			return await FetchDataArray<SoundPref>("GetSoundPrefs");
		}

		/// <summary>
		/// Blocking form of SetSoundPrefsAsync.
		/// </summary>
		public ReplyHeader SetSoundPrefs(SoundPref[] soundPrefs)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await SetSoundPrefsAsync(soundPrefs);
			});

			return res.Result;
		}

		/// <summary>
		/// The whole preference array is sent under Sounds; only the header is returned.
		/// </summary>
		public async Task<ReplyHeader> SetSoundPrefsAsync(SoundPref[] soundPref)
		{
			JObject parameters = new JObject
			{
				{ "Sounds", JArray.FromObject(soundPref) }
			};

			(ReplyHeader header, _) = await FetchData<object>("SetSoundPrefs", parameters);
			return header;
		}

		#region Configuration API

		// List
		public (ReplyHeader header, Configuration[] configurations) ListConfigurations(string search)
		{
			// Blocking form of ListConfigurationsAsync.
			Task<(ReplyHeader, Configuration[])> res = Task.Run(async () =>
			{
				return await ListConfigurationsAsync(search);
			});

			return res.Result;
		}
		/// <summary>
		/// A null search is still sent, as a JSON null under Search.
		/// </summary>
		public async Task<(ReplyHeader header, Configuration[] configurations)> ListConfigurationsAsync(string search = null)
		{
			JObject parameters = new JObject
			{
				{ "Search", search }
			};

			// Goes to the DATA endpoint instead of REST.
			return await FetchDataArray<Configuration>("ListConfigurations", parameters, endPoint: Endpoint.DATA, isGet: true);
		}


		/// <summary>
		/// Blocking property on the DATA endpoint; every read queries again.
		/// </summary>
		public (ReplyHeader replyHeader, ConfigurationQuota quota) ConfigurationQuotaUsage
		{
			get
			{
				Task<(ReplyHeader, ConfigurationQuota)> res = Task.Run(async () =>
				{
					return await GetConfigurationQuotaUsageAsync();
				});

				return res.Result;
			}
		}

		/// <summary>
		/// Reads Data as a ConfigurationQuota object from the DATA endpoint.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, ConfigurationQuota quota)> GetConfigurationQuotaUsageAsync()
		{
			return await FetchData<ConfigurationQuota>("GetConfigurationQuotaUsage", endPoint: Endpoint.DATA);
		}
		#endregion
		#region Avatar

		/// <summary>
		/// Blocking form of GetAvatarAsync.
		/// </summary>
		public (ReplyHeader replyHeader, Stream image) GetAvatar(ImageType imageType = ImageType.THUMBNAIL, uint? customerId = null)
		{
			Task<(ReplyHeader, Stream)> res = Task.Run(async () =>
			{
				return await GetAvatarAsync(imageType, customerId);
			});

			return res.Result;
		}

		/// <summary>
		/// The image type is sent as the text UserUtility.ImageTypeToStr gives; a null customerId
		/// is sent as a JSON null.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Stream image)> GetAvatarAsync(ImageType imageType = ImageType.THUMBNAIL, uint? customerId = null)
		{
			JObject parameters = new JObject
			{
				{ "Type", UserUtility.ImageTypeToStr(imageType) },
				{ "CustomerId", customerId }
			};

			// Returns the image stream when the reply is binary, or a null stream with the error
			// header otherwise.
			return await FetchBinary<object>("GetAvatar", parameters);
		}

		/// <summary>
		/// Blocking form of SetAvatarAsync.
		/// </summary>
		public (ReplyHeader replyHeader, DateTime version) SetAvatar(Stream imageStream, uint? customerId = null)
		{
			Task<(ReplyHeader, DateTime)> res = Task.Run(async () =>
			{
				return await SetAvatarAsync(imageStream, customerId);
			});

			return res.Result;
		}

		/// <summary>
		/// Uploads by POST with the image as a multipart body while the parameters still travel in
		/// the req query string.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, DateTime version)> SetAvatarAsync(Stream imageStream, uint? customerId = null)
		{
			JObject parameters = new JObject
			{
				{ "CustomerId", customerId }
			};

			// immediate true converts the scalar Data into a DateTime, which is returned as the
			// version.
			return await FetchData<DateTime>("SetAvatar", parameters, true, endPoint: Endpoint.REST, isGet: false, httpContent: GetMultipartFormDataContent(imageStream, "avatar"));
		}

		/// <summary>
		/// Blocking form of DeleteAvatarAsync.
		/// </summary>
		public ReplyHeader DeleteAvatar(uint? customerId = null)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await DeleteAvatarAsync(customerId);
			});

			return res.Result;
		}

		/// <summary>
		/// A null customerId is sent as a JSON null.
		/// </summary>
		public async Task<ReplyHeader> DeleteAvatarAsync(uint? customerId = null)
		{
			JObject parameters = new JObject
			{
				{ "CustomerId", customerId }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("DeleteAvatar", parameters);

			return replyHeader;
		}
		#endregion

		#region Config

		/// <summary>
		/// Blocking form of FtpListDirAsync.
		/// </summary>
		public (ReplyHeader replyHeader, FTPData[]) FtpListDir(uint systemId, string path)
		{
			Task<(ReplyHeader, FTPData[])> res = Task.Run(async () =>
			{
				return await FtpListDirAsync(systemId, path);
			});

			return res.Result;
		}
		
		/// <summary>
		/// Lists a path on the device through the DATA endpoint; each entry is read as FTPData.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, FTPData[])> FtpListDirAsync(uint systemId, string path)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Path", path }
			};

			return await FetchDataArray<FTPData>("FtpListDir", parameters, endPoint: Endpoint.DATA);
		}

		/// <summary>
		/// Blocking form of FtpMakeDirAsync.
		/// </summary>
		public (ReplyHeader replyHeader, bool) FtpMakeDir(uint systemId, string path)
		{
			Task<(ReplyHeader, bool)> res = Task.Run(async () =>
			{
				return await FtpMakeDirAsync(systemId, path);
			});

			return res.Result;
		}

		/// <summary>
		/// The same DeviceId and Path pair as the listing; Data is converted to bool as a scalar.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, bool)> FtpMakeDirAsync(uint systemId, string path)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Path", path }
			};

			return await FetchData<bool>("FtpMakeDir", parameters, true, endPoint: Endpoint.DATA);
		}

		/// <summary>
		/// Blocking form of FtpDeleteDirAsync.
		/// </summary>
		public (ReplyHeader, bool ) FtpDeleteDir(uint systemId, string path)
		{
			Task<(ReplyHeader, bool)> res = Task.Run(async () =>
			{
				return await FtpDeleteDirAsync(systemId, path);
			});

			return res.Result;
		}

		/// <summary>
		/// Returns the scalar bool from Data beside the header.
		/// </summary>
		public async Task<(ReplyHeader, bool)> FtpDeleteDirAsync(uint systemId, string path)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Path", path }
			};

			return await FetchData<bool>("FtpDeleteDir", parameters, true, endPoint: Endpoint.DATA);
		}

		/// <summary>
		/// Blocking form of FtpRenameAsync.
		/// </summary>
		public (ReplyHeader, bool) FtpRename(uint systemId, string path, string newPath)
		{
			Task<(ReplyHeader, bool)> res = Task.Run(async () =>
			{
				return await FtpRenameAsync(systemId, path, newPath);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the old path and the new path together; the outcome is a scalar bool.
		/// </summary>
		public async Task<(ReplyHeader, bool)> FtpRenameAsync(uint systemId, string path, string newPath)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Path", path },
				{ "NewPath", newPath }
			};

			return await FetchData<bool>("FtpRename", parameters, true, endPoint: Endpoint.DATA);
		}

		/// <summary>
		/// Blocking form of FtpShellCmdAsync.
		/// </summary>
		public (ReplyHeader, string) FtpShellCmd(uint systemId, string command)
		{
			Task<(ReplyHeader, string)> res = Task.Run(async () =>
			{
				return await FtpShellCmdAsync(systemId, command);
			});

			return res.Result;
		}

		/// <summary>
		/// The command text goes under Cmd; its output comes back as a scalar string.
		/// </summary>
		public async Task<(ReplyHeader, string)> FtpShellCmdAsync(uint systemId, string command)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Cmd", command }
			};

			return await FetchData<string>("FtpShellCmd", parameters, true, endPoint: Endpoint.DATA);
		}

		#endregion

		#region OTP

		/// <summary>
		/// Blocking form of CreateOTPAsync.
		/// </summary>
		public (ReplyHeader, OTPData) CreateOTP()
		{
			Task<(ReplyHeader, OTPData)> res = Task.Run(async () =>
			{
				return await CreateOTPAsync();
			});

			return res.Result;
		}

		/// <summary>
		/// Reads Data as one OTPData object.
		/// </summary>
		public async Task<(ReplyHeader, OTPData)> CreateOTPAsync()
		{
			return await FetchData<OTPData>("CreateOTP");
		}
		#endregion

		#region Push

		/// <summary>
		/// Blocking form of ActivatePushAsync.
		/// </summary>
		public ReplyHeader ActivatePush(string pushToken, DeviceType devType)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await ActivatePushAsync(pushToken, devType);
			});

			return res.Result;
		}

		/// <summary>
		/// The push endpoint receives a form body instead of the envelope, so ClientId and
		/// UserToken are copied in as username and password. "activate" is one of the methods
		/// allowed before initialization.
		/// </summary>
		public async Task<ReplyHeader> ActivatePushAsync(string pushToken, DeviceType devType)
		{
			// Device types other than ANDROID and IOS send an empty class.
			FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
			{
				{ "appid", PUSHAPPID },
				{ "token", pushToken },
				{ "class", devType == DeviceType.ANDROID ? "android" : devType == DeviceType.IOS ? "ios" : ""},
				{ "data", "" },
				{ "userdata", "" },
				{ "username", ClientId },
				{ "password", UserToken }
			});

			(ReplyHeader replyHeader, _) = await FetchJData("activate", endPoint: Endpoint.PUSH, isGet: false, httpContent: content);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of DeactivatePushAsync.
		/// </summary>
		public ReplyHeader DeactivatePush(string pushToken, DeviceType devType)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await DeactivatePushAsync(pushToken, devType);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the same "activate" request as ActivatePushAsync, differing only in empty username
		/// and password fields.
		/// </summary>
		public async Task<ReplyHeader> DeactivatePushAsync(string pushToken, DeviceType devType)
		{
			FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
			{
				{ "appid", PUSHAPPID },
				{ "token", pushToken },
				{ "class", devType == DeviceType.ANDROID ? "android" : devType == DeviceType.IOS ? "ios" : ""},
				{ "data", "" },
				{ "userdata", "" },
				{ "username", "" },
				{ "password", "" }
			});

			(ReplyHeader replyHeader, _) = await FetchJData("activate", endPoint: Endpoint.PUSH, isGet: false, httpContent: content);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of ResetPushBadgeAsync.
		/// </summary>
		public ReplyHeader ResetPushBadge()
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await ResetPushBadgeAsync();
			});

			return res.Result;
		}

		/// <summary>
		/// A POST to the push endpoint with no body; the push reply's lowercase fields are mapped
		/// in RequestAPI.
		/// </summary>
		public async Task<ReplyHeader> ResetPushBadgeAsync()
		{
			(ReplyHeader replyHeader, _) = await FetchJData("resetbadge", endPoint: Endpoint.PUSH, isGet: false);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of SetPushBadgeAsync.
		/// </summary>
		public ReplyHeader SetPushBadge(uint count)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await SetPushBadgeAsync(count);
			});

			return res.Result;
		}

		/// <summary>
		/// The count is sent as a decimal string in the badge form field, such as "3".
		/// </summary>
		public async Task<ReplyHeader> SetPushBadgeAsync(uint count)
		{
			FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
			{
				{ "badge", count.ToString() }
			});

			(ReplyHeader replyHeader, _) = await FetchJData("setbadge", endPoint: Endpoint.PUSH, isGet: false, httpContent: content);

			return replyHeader;
		}

		#endregion

		#region Fire API

		/// <summary>
		/// Blocking form of GetDevicesExtendedAsync.
		/// </summary>
		public (ReplyHeader replyHeader, FireSystem[] result) GetDevicesExtended(FireDeviceFilter filter, uint[] systemIds = null, ulong[] panelUIds = null, ulong[] loopUIds = null, ulong[] zoneUIds = null, ulong[] pointUIds = null, ulong[] groupUIds = null, ulong[] timerUIds = null, ulong[] extinguisherUIds = null)
		{
			Task<(ReplyHeader, FireSystem[])> res = Task.Run(async () =>
			{
				return await GetDevicesExtendedAsync(filter, systemIds, panelUIds, loopUIds, zoneUIds, pointUIds, groupUIds, timerUIds, extinguisherUIds);
			});

			return res.Result;
		}

		/// <summary>
		/// Each id list is optional; a null list is sent as a JSON null, and a filled one as a JSON
		/// array.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, FireSystem[] result)> GetDevicesExtendedAsync(FireDeviceFilter filter, uint[] systemIds = null, ulong[] panelUIds = null, ulong[] loopUIds = null, ulong[] zoneUIds = null, ulong[] pointUIds = null, ulong[] groupUIds = null, ulong[] timerUIds = null, ulong[] extinguisherUIds = null)
		{
			JObject parameters = new JObject
			{
				{ "Info", (int)filter },
				{ "DeviceIds", systemIds != null ? new JArray(systemIds) : null },
				{ "PanelIds", panelUIds != null ? new JArray(panelUIds) : null },
				{ "LoopIds", loopUIds != null ? new JArray(loopUIds) : null },
				{ "ZoneIds", zoneUIds != null ? new JArray(zoneUIds) : null },
				{ "PointIds", pointUIds != null ? new JArray(pointUIds) : null },
				{ "GroupIds", groupUIds != null ? new JArray(groupUIds) : null },
				{ "TimerIds", timerUIds != null ? new JArray(timerUIds) : null },
				{ "ExtinguisherIds", extinguisherUIds != null ? new JArray(extinguisherUIds) : null }
			};

			// toNormalize flattens the nested arrays in Data before each FireSystem is
			// deserialized.
			return await FetchDataArray<FireSystem>("GetDevicesExtended", parameters, toNormalize: true);
		}

		/// <summary>
		/// Blocking form of RequestPollAsync.
		/// </summary>
		public ReplyHeader RequestPoll(uint systemId, PollType type, uint? panelId = null, FireItem? item = null)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await RequestPollAsync(systemId, type, panelId, item);
			});

			return res.Result;
		}

		/// <summary>
		/// The request is sent only in the FIRE context; in any other context no network call is
		/// made.
		/// </summary>
		public async Task<ReplyHeader> RequestPollAsync(uint systemId, PollType type, uint? panelId = null, FireItem? item = null)
		{
			ReplyHeader header;

			// Use polling fire extension data
			switch (CurrentContext)
			{
				// Null panelId and item are sent as JSON nulls; item goes as its integer value.
				case CloudContext.FIRE :

					JObject parameters = new JObject
					{
						{ "DeviceId", systemId },
						{ "Type", (uint)type },
						{ "PanelId", panelId },
						{ "Item", (int?)item }
					};

					(header, _) = await FetchJData("RequestPoll", parameters);
					break;

				default:
					// The header is built locally with UNIMPLEMENTED, so callers see a failed
					// header and nothing is sent.
					header = JsonConvert.DeserializeObject<ReplyHeader>(MakeJObjectHeader(ErrorCode.UNIMPLEMENTED, "Missing Case.").ToString());
					break;
			}

			return header;
		}

		/// <summary>
		/// Blocking form of GetPrivacyRevisionAsync.
		/// </summary>
		public (ReplyHeader replyHeader, int privacyRevision) GetPrivacyRevision()
		{
			Task<(ReplyHeader, int)> res = Task.Run(async () =>
			{
				return await GetPrivacyRevisionAsync();
			});

			return res.Result;
		}

		public async Task<(ReplyHeader replyHeader, int privacyRevision)> GetPrivacyRevisionAsync()
		{
			// HACK This call will return a bad status code (10)
			(ReplyHeader header, _) = await FetchJData("GetDevicesExtended", new JObject
			{
				{ "Info", (int)FireDeviceFilter.INFO_PRIVACY_REVISION }
			});

			// Returns -1 as the revision when the header does not report success.
			if (!header.Successful)
			{
				return (header, -1);
			}

			//Because of the hack, the StatusCode property is deserialized from an error field which will be equal to (ErrorCode.MISSINGPARAMETER | 4096)
			//so we extract the upper 16 bits
			int privacyRevision = (int)(header.Status >> 16);

			// Example of the shift in the line above: a Status of 0x00070000 gives a revision of
			// 7, because the low 16 bits are shifted out.
			return (header, privacyRevision);
		}

		/// <summary>
		/// Blocking form of FireSaveEventAsync.
		/// </summary>
		public (ReplyHeader header, bool) FireSaveEvent(uint systemId, SaveEventType eventType)
		{
			Task<(ReplyHeader, bool)> res = Task.Run(async () =>
			{
				return await FireSaveEventAsync(systemId, eventType);
			});

			return res.Result;
		}

		/// <summary>
		/// The event type goes as its integer value; Data is read as a scalar bool.
		/// </summary>
		public async Task<(ReplyHeader header, bool)> FireSaveEventAsync(uint systemId, SaveEventType eventType)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "EventId", (int)eventType }
			};

			return await FetchData<bool>("FireSaveEvent", parameters, true);
		}

		/// <summary>
		/// Blocking form of FireSetObjectStatusAsync.
		/// </summary>
		public (ReplyHeader header, bool) FireSetObjectStatus(uint systemId, uint panelId, FireItem item, uint address, FireObjectOperation operation, FireObjectValue value, short? option = null)
		{
			Task<(ReplyHeader, bool)> res = Task.Run(async () =>
			{
				return await FireSetObjectStatusAsync(systemId, panelId, item, address, operation, value, option);
			});

			return res.Result;
		}

		/// <summary>
		/// The enums are sent as integers and a null option as a JSON null; the outcome is a scalar
		/// bool.
		/// </summary>
		public async Task<(ReplyHeader header, bool)> FireSetObjectStatusAsync(uint systemId, uint panelId, FireItem item, uint address, FireObjectOperation operation, FireObjectValue value, short? option = null)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "PanelId", panelId },
				{ "Item", (int)item },
				{ "Address", address },
				{ "Operation", (int)operation },
				{ "Value", (int)value },
				{ "Option", option }
			};

			return await FetchData<bool>("FireSetObjectStatus", parameters, true);
		}

		/// <summary>
		/// Blocking form of CountNewDeviceEventsAsync.
		/// </summary>
		public (ReplyHeader, FireCounters[]) CountNewDeviceEvents(uint? systemId = null)
		{
			Task<(ReplyHeader, FireCounters[])> res = Task.Run(async () =>
			{
				return await CountNewDeviceEventsAsync(systemId);
			});

			return res.Result;
		}

		/// <summary>
		/// A null systemId is sent as a JSON null under DeviceId; the reply is an array of
		/// FireCounters.
		/// </summary>
		public async Task<(ReplyHeader, FireCounters[])> CountNewDeviceEventsAsync(uint? systemId = null)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId }
			};

			return await FetchDataArray<FireCounters>("CountNewDeviceEvents", parameters);
		}

		/// <summary>
		/// Blocking form of CountNewEventsAsync.
		/// </summary>
		public (ReplyHeader, FireCounters) CountNewEvents()
		{
			Task<(ReplyHeader, FireCounters)> res = Task.Run(async () =>
			{
				return await CountNewEventsAsync();
			});

			return res.Result;
		}

		/// <summary>
		/// No parameters; Data is deserialized into one FireCounters object.
		/// </summary>
		public async Task<(ReplyHeader, FireCounters)> CountNewEventsAsync()
		{
			return await FetchData<FireCounters>("CountNewEvents", null, false);
		}

		/// <summary>
		/// Blocking form of FireReadPointScaleAsync.
		/// </summary>
		public (ReplyHeader, FirePointScale) FireReadPointScale(uint systemId, uint panelId, uint pointLoopAddress)
		{
			Task<(ReplyHeader, FirePointScale)> res = Task.Run(async () =>
			{
				return await FireReadPointScaleAsync(systemId, panelId, pointLoopAddress);
			});

			return res.Result;
		}

		/// <summary>
		/// The point is named by its system, panel and loop address; Data is read as a
		/// FirePointScale.
		/// </summary>
		public async Task<(ReplyHeader, FirePointScale)> FireReadPointScaleAsync(uint systemId, uint panelId, uint pointLoopAddress)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "PanelId", panelId },
				{ "Address", pointLoopAddress }
			};

			return await FetchData<FirePointScale>("FireReadPointScale", parameters);
		}

		/// <summary>
		/// Blocking form of FireReadPointRealTimeAsync.
		/// </summary>
		public (ReplyHeader, FirePointRealTime) FireReadPointRealTime(uint systemId, uint panelId, uint pointLoopAddress)
		{
			Task<(ReplyHeader, FirePointRealTime)> res = Task.Run(async () =>
			{
				return await FireReadPointRealTimeAsync(systemId, panelId, pointLoopAddress);
			});

			return res.Result;
		}

		/// <summary>
		/// Same point addressing as the scale read, returning a FirePointRealTime.
		/// </summary>
		public async Task<(ReplyHeader, FirePointRealTime)> FireReadPointRealTimeAsync(uint systemId, uint panelId, uint pointLoopAddress)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "PanelId", panelId },
				{ "Address", pointLoopAddress }
			};

			return await FetchData<FirePointRealTime>("FireReadPointRealTime", parameters);
		}

		/// <summary>
		/// Blocking form of CountActiveEventsAsync.
		/// </summary>
		public (ReplyHeader header, ActiveEvents events) CountActiveEvents(
			uint[] systemIds,
			DateTime? startDate = null,
			DateTime? endDate = null,
			ulong? startId = null,
			EventClass eventClass = EventClass.ALL,
			FireEventGroup group = FireEventGroup.ALL,
			Tristate signable = Tristate.UNDEFINED)
		{
			Task<(ReplyHeader header, ActiveEvents events)> res = Task.Run(async () =>
			{
				return await CountActiveEventsAsync(systemIds, startDate, endDate, startId, eventClass, group, signable);
			});
			return res.Result;
		}

		public async Task<(ReplyHeader header, ActiveEvents events)> CountActiveEventsAsync(
			uint[] systemIds,
			DateTime? startDate = null,
			DateTime? endDate = null,
			ulong? startId = null,
			EventClass eventClass = EventClass.ALL,
			FireEventGroup group = FireEventGroup.ALL,
			Tristate signable = Tristate.UNDEFINED)
		{
			// Returned as constructed when the call fails, so callers always receive an object,
			// never null.
			ActiveEvents result = new ActiveEvents();

			// Optional dates use the round-trip format; enums and the tristate go as integers.
			JObject parameters = new JObject
			{
				{ "DeviceIds", systemIds != null ? new JArray(systemIds) : null },
				{ "StartDate", startDate?.ToString("O") },
				{ "EndDate", endDate?.ToString("O") },
				{ "StartId", startId },
				{ "Class", (int)eventClass },
				{ "Group", (int)group },
				{ "Signable", (int)signable}
			};

			(ReplyHeader header, uint[] events) = await FetchDataArray<uint>("CountActiveEvents", parameters);

			// Counters are read by position and only when at least nine arrive; extra values are
			// ignored, and fewer leave the result as constructed.
			if (header.Successful && events != null && events.Length >= 9)
			{
				// Index order fixes the meaning: 0 alarms, 1 faults, 2 info, 3 supervisory, 4
				// test, 5 disable, 6 gas, 7 early warning, 8 generic.
				result.Alarms = events[0];
				result.Fault = events[1];
				result.Info = events[2];
				result.Supervisory = events[3];
				result.Test = events[4];
				result.Disable = events[5];
				result.Gas = events[6];
				result.EarlyWarning = events[7];
				result.Generic = events[8];
			}

			return (header, result);
		}

		/// <summary>
		/// Blocking form of the single-system GetFireDeviceEventsAsync.
		/// </summary>
		public (ReplyHeader header, FireDeviceEvent[] devices) GetFireDeviceEvents(
			uint systemId,
			bool active,
			DateTime? startDate = null,
			DateTime? endDate = null,
			ulong? startId = null,
			bool reverse = false,
			EventClass eventClass = EventClass.ALL,
			FireEventGroup group = FireEventGroup.ALL,
			Tristate signable = Tristate.UNDEFINED,
			Tristate signed = Tristate.UNDEFINED,
			Tristate notes = Tristate.UNDEFINED,
			uint limit = 100)
		{
			Task<(ReplyHeader header, FireDeviceEvent[] devices)> res = Task.Run(async () =>
			{
				return await GetFireDeviceEventsAsync(
					systemId,
					active,
					startDate,
					endDate,
					startId,
					reverse,
					eventClass,
					group,
					signable,
					signed,
					notes,
					limit);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends one DeviceId, unlike the overload that sends a DeviceIds array; both call
		/// GetDeviceEvents.
		/// </summary>
		public async Task<(ReplyHeader header, FireDeviceEvent[] devices)> GetFireDeviceEventsAsync(
			uint? systemId,
			bool active,
			DateTime? startDate = null,
			DateTime? endDate = null,
			ulong? startId = null,
			bool reverse = false,
			EventClass eventClass = EventClass.ALL,
			FireEventGroup group = FireEventGroup.ALL,
			Tristate signable = Tristate.UNDEFINED,
			Tristate signed = Tristate.UNDEFINED,
			Tristate notes = Tristate.UNDEFINED,
			uint limit = 100)
		{
			// Flags go as 1 or 0, tristates and enums as integers, and limit defaults to 100
			// events.
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "StartDate", startDate?.ToString("O") },
				{ "EndDate", endDate?.ToString("O") },
				{ "StartId", startId },
				{ "Reverse", reverse ? 1 : 0 },
				{ "Class", (int)eventClass },
				{ "Active", active ? 1 : 0 },
				{ "Group", (int)group },
				{ "Signable", (int)signable },
				{ "Signed", (int)signed },
				{ "Notes", (int)notes },
				{ "Limit", limit }
			};

			return await FetchDataArray<FireDeviceEvent>("GetDeviceEvents", parameters);
		}

		/// <summary>
		/// Blocking form of the multi-system GetFireDeviceEventsAsync.
		/// </summary>
		public (ReplyHeader header, FireDeviceEvent[] devices) GetFireDeviceEvents(
			uint[] systemIds,
			bool active,
			DateTime? startDate = null,
			DateTime? endDate = null,
			ulong? startId = null,
			bool reverse = false,
			EventClass eventClass = EventClass.ALL,
			FireEventGroup group = FireEventGroup.ALL,
			Tristate signable = Tristate.UNDEFINED,
			Tristate signed = Tristate.UNDEFINED,
			Tristate notes = Tristate.UNDEFINED,
			uint limit = 100)
		{
			Task<(ReplyHeader header, FireDeviceEvent[] devices)> res = Task.Run(async () =>
			{
				return await GetFireDeviceEventsAsync(
					systemIds,
					active,
					startDate,
					endDate,
					startId,
					reverse,
					eventClass,
					group,
					signable,
					signed,
					notes,
					limit);
			});

			return res.Result;
		}

		/// <summary>
		/// A null systemIds is sent as a JSON null under DeviceIds; the other filters match the
		/// single-system overload.
		/// </summary>
		public async Task<(ReplyHeader header, FireDeviceEvent[] devices)> GetFireDeviceEventsAsync(
			uint[] systemIds,
			bool active,
			DateTime? startDate = null,
			DateTime? endDate = null,
			ulong? startId = null,
			bool reverse = false,
			EventClass eventClass = EventClass.ALL,
			FireEventGroup group = FireEventGroup.ALL,
			Tristate signable = Tristate.UNDEFINED,
			Tristate signed = Tristate.UNDEFINED,
			Tristate notes = Tristate.UNDEFINED,
			uint limit = 100)
		{
			JObject parameters = new JObject
			{
				{ "DeviceIds", systemIds != null ? new JArray(systemIds) : null },
				{ "StartDate", startDate?.ToString("O") },
				{ "EndDate", endDate?.ToString("O") },
				{ "StartId", startId },
				{ "Reverse", reverse ? 1 : 0 },
				{ "Class", (int)eventClass },
				{ "Active", active ? 1 : 0 },
				{ "Group", (int)group },
				{ "Signable", (int)signable },
				{ "Signed", (int)signed },
				{ "Notes", (int)notes },
				{ "Limit", limit }
			};

			return await FetchDataArray<FireDeviceEvent>("GetDeviceEvents", parameters);
		}

		/// <summary>
		/// Blocking form of CreateCustomDeviceEventAsync.
		/// </summary>
		public ReplyHeader CreateCustomDeviceEvent(uint systemId, EventType eventType, string text, string note = null, bool signed = false)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await CreateCustomDeviceEventAsync(systemId, eventType, text, note, signed);
			});

			return res.Result;
		}

		/// <summary>
		/// The signed flag is sent as 1 or 0 and a null note as a JSON null; only the header is
		/// returned.
		/// </summary>
		public async Task<ReplyHeader> CreateCustomDeviceEventAsync(uint systemId, EventType eventType, string text, string note = null, bool signed = false)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "EventType", (int)eventType },
				{ "Text", text },
				{ "Note", note },
				{ "Signed", (signed ? 1 : 0) }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("CreateCustomDeviceEvent", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of GetDeviceEventNotesAsync.
		/// </summary>
		public (ReplyHeader header, EventNote[] events) GetDeviceEventNotes(ulong eventId)
		{
			Task<(ReplyHeader, EventNote[])> res = Task.Run(async () =>
			{
				return await GetDeviceEventNotesAsync(eventId);
			});

			return res.Result;
		}

		/// <summary>
		/// Reads the notes of one event as an EventNote array.
		/// </summary>
		public async Task<(ReplyHeader header, EventNote[] events)> GetDeviceEventNotesAsync(ulong eventId)
		{
			JObject parameters = new JObject
			{
				{ "EventId", eventId }
			};

			return await FetchDataArray<EventNote>("GetDeviceEventNotes", parameters);
		}

		/// <summary>
		/// Blocking form of AddDeviceEventNoteAsync.
		/// </summary>
		public (ReplyHeader replyHeader, uint eventId) AddDeviceEventNote(uint systemId, string text, bool sign, ulong[] eventIds = null, bool includeSigned = false, DateTime? fromDate = null, DateTime? toDate = null)
		{
			Task<(ReplyHeader, uint)> res = Task.Run(async () =>
			{
				return await AddDeviceEventNoteAsync(systemId, text, sign, eventIds, includeSigned, fromDate, toDate);
			});

			return res.Result;
		}

		/// <summary>
		/// Dates are widened to whole days: fromDate drops its time, and toDate becomes 23:59:59 of
		/// its own day. Example: a toDate at 08:15 is sent as 23:59:59 on that same day.
		/// </summary>
		public async Task<(ReplyHeader header, uint eventId)> AddDeviceEventNoteAsync(uint systemId, string text, bool sign, ulong[] eventIds = null, bool includeSigned = false, DateTime? fromDate = null, DateTime? toDate = null)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Text", text },
				{ "Sign", (sign ? 1 : 0) },
				{ "EventIds", eventIds != null ? new JArray(eventIds) : null },
				{ "IncludeSigned", (includeSigned ? 1 : 0) },
				{ "FromDate", fromDate?.Date.ToString("O") },
				{ "ToDate", toDate?.Date.AddHours(23).AddMinutes(59).AddSeconds(59).ToString("O") }
			};

			// Data is deserialized as the uint id of the new note.
			return await FetchData<uint>("AddDeviceEventNote", parameters);
		}

		/// <summary>
		/// Blocking form of UnbindUserAsync.
		/// </summary>
		public ReplyHeader UnbindUser(uint systemId)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await UnbindUserAsync(systemId);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends only the device id and returns the header.
		/// </summary>
		public async Task<ReplyHeader> UnbindUserAsync(uint systemId)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("UnbindUser", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of SetCustomerDeviceAsync.
		/// </summary>
		public ReplyHeader SetCustomerDevice(uint systemId, uint customerId)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await SetCustomerDeviceAsync(systemId, customerId);
			});

			return res.Result;
		}

		/// <summary>
		/// Links a device id with a customer id in one request; only the header is returned.
		/// </summary>
		public async Task<ReplyHeader> SetCustomerDeviceAsync(uint systemId, uint customerId)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "CustomerId", customerId }
			};

			(ReplyHeader replyHeader, _) = await FetchJData("SetCustomerDevice", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of ListFireDocTemplatesAsync.
		/// </summary>
		public (ReplyHeader replyHeader, string[] templates) ListFireDocTemplates()
		{
			Task<(ReplyHeader replyHeader, string[] templates)> res = Task.Run(async () =>
			{
				return await ListFireDocTemplatesAsync();
			});

			return res.Result;
		}

		/// <summary>
		/// Template names take the string path of FetchDataArray, which converts each value without
		/// JSON parsing.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, string[] templates)> ListFireDocTemplatesAsync()
		{
			return await FetchDataArray<string>("ListFireDocTemplates");
		}

		/// <summary>
		/// Blocking form of GetFireDocTemplateAsync.
		/// </summary>
		public (ReplyHeader replyHeader, Stream template) GetFireDocTemplate(string template)
		{
			Task<(ReplyHeader replyHeader, Stream template)> res = Task.Run(async () =>
			{
				return await GetFireDocTemplateAsync(template);
			});
			return res.Result;
		}

		/// <summary>
		/// The template is named by the string the listing returned; the file comes back as a
		/// stream.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Stream template)> GetFireDocTemplateAsync(string template)
		{
			JObject parameters = new JObject
			{
				{ "Template", template }
			};

			return await FetchBinary<object>("GetFireDocTemplate", parameters);

		}

		/// <summary>
		/// Blocking form of ListDeviceCheckListsAsync.
		/// </summary>
		public (ReplyHeader replyHeader, TestReport[] reportQueue) ListDeviceCheckLists(uint systemId)
		{
			Task<(ReplyHeader replyHeader, TestReport[] reportQueue)> res = Task.Run(async () =>
			{
				return await ListDeviceCheckListsAsync(systemId);
			});

			return res.Result;
		}

		/// <summary>
		/// Reads the device's check lists as a TestReport array.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, TestReport[] reportQueue)> ListDeviceCheckListsAsync(uint systemId)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId }
			};

			return await FetchDataArray<TestReport>("ListDeviceCheckLists", parameters);
		}

		/// <summary>
		/// Blocking form of GetDeviceCheckListAsync.
		/// </summary>
		public (ReplyHeader replyHeader, Stream checkList) GetDeviceCheckList(uint checkListId)
		{
			Task<(ReplyHeader replyHeader, Stream checkList)> res = Task.Run(async () =>
			{
				return await GetDeviceCheckListAsync(checkListId);
			});

			return res.Result;
		}

		/// <summary>
		/// Returns the check list file as a stream, or a null stream with the error header.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Stream checkList)> GetDeviceCheckListAsync(uint checkListId)
		{
			JObject parameters = new JObject
			{
				{ "CheckListId", checkListId }
			};

			return await FetchBinary<object>("GetDeviceCheckList", parameters);

		}

		/// <summary>
		/// Blocking form of UploadDeviceCheckListAsync.
		/// </summary>
		public (ReplyHeader replyHeader, uint checkListId) UploadDeviceCheckList(uint systemId, DateTime fromDate, DateTime toDate, string description, (Stream image, string ImageType)[] files)
		{
			Task<(ReplyHeader replyHeader, uint checkListId)> res = Task.Run(async () =>
			{
				return await UploadDeviceCheckListAsync(systemId, fromDate, toDate, description, files);
			});

			return res.Result;
		}
		/// <summary>
		/// POSTs to the DATA endpoint with each tuple's stream as one part, whose second item
		/// becomes the part's file name; the parameters stay in the query string.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, uint checkListId)> UploadDeviceCheckListAsync(uint systemId, DateTime fromDate, DateTime toDate, string description, (Stream image, string ImageType)[] files)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "FromDate", fromDate.ToString("O") },
				{ "ToDate", toDate.ToString("O") },
				{ "Description", description }
			};

			// The uint id of the stored check list is deserialized from Data.
			return await FetchData<uint>("UploadDeviceCheckList", parameters, endPoint: Endpoint.DATA, httpContent: GetMultipartFormDataContent(files), isGet: false);
		}

		/// <summary>
		/// Blocking form of SetUserPrivacyAsync.
		/// </summary>
		public ReplyHeader SetUserPrivacy(uint revisionAccepted)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await SetUserPrivacyAsync(revisionAccepted);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the accepted revision number under Privacy and returns the header.
		/// </summary>
		public async Task<ReplyHeader> SetUserPrivacyAsync(uint revisionAccepted)
		{
			JObject parameters = new JObject
			{
				{ "Privacy", revisionAccepted}
			};

			(ReplyHeader replyHeader, _) = await FetchData<object>("SetUserPrivacy", parameters);
			return replyHeader;
		}

		/// <summary>
		/// Blocking form of the two-filter ResetCountersAsync.
		/// </summary>
		public ReplyHeader ResetCounters(uint? systemId = null, EventClass? eventClass = null)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await ResetCountersAsync(systemId, eventClass);
			});

			return res.Result;
		}

		/// <summary>
		/// Both filters are optional, and a missing one is sent as a JSON null.
		/// </summary>
		public async Task<ReplyHeader> ResetCountersAsync(uint? systemId = null, EventClass? eventClass = null)
		{
			JObject parameters = new JObject
			{
				{ "Class", (int?)eventClass },
				{ "DeviceId", systemId }
			};

			(ReplyHeader replyHeader, _) = await FetchData<object>("ResetCounters", parameters);
			return replyHeader;
		}

		/// <summary>
		/// Blocking form of ResetCountersAsync for one system.
		/// </summary>
		public ReplyHeader ResetCounters(uint systemId)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await ResetCountersAsync(systemId);
			});

			return res.Result;
		}

		public async Task<ReplyHeader> ResetCountersAsync(uint systemId)
		{
			// Passing null explicitly binds to the two-parameter overload, so this call does not
			// recurse into itself.
			return await ResetCountersAsync(systemId, null);
		}

		/// <summary>
		/// Blocking form of ResetCountersAsync for one event class.
		/// </summary>
		public ReplyHeader ResetCounters(EventClass? eventClass = null)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await ResetCountersAsync(eventClass);
			});

			return res.Result;
		}

		public async Task<ReplyHeader> ResetCountersAsync(EventClass? eventClass = null)
		{
			// The explicit null systemId again selects the two-parameter overload.
			return await ResetCountersAsync(null, eventClass);
		}

		/// <summary>
		/// Blocking form of GetDeviceMapsAsync.
		/// </summary>
		public (ReplyHeader replyHeader, Stream maps) GetDeviceMaps(uint systemId)
		{
			Task<(ReplyHeader replyHeader, Stream maps)> res = Task.Run(async () =>
			{
				return await GetDeviceMapsAsync(systemId);
			});

			return res.Result;
		}

		/// <summary>
		/// The maps come back as a binary stream through FetchBinary.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Stream maps)> GetDeviceMapsAsync(uint systemId)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId }
			};

			return await FetchBinary<object>("GetDeviceMaps", parameters);
		}

		/// <summary>
		/// Blocking form of RequestSnapshotAsync.
		/// </summary>
		public (ReplyHeader replyHeader, Stream image) RequestSnapshot(uint systemId, ulong? zoneUId = null, ulong? pointUId = null, string ipAddress = null, int? port = null, int? cameraId = null, int? preset = null)
		{
			Task<(ReplyHeader replyHeader, Stream image)> res = Task.Run(async () =>
			{
				return await RequestSnapshotAsync(systemId, zoneUId, pointUId, ipAddress, port, cameraId, preset);
			});

			return res.Result;
		}

		/// <summary>
		/// Every camera option is optional and sent as a JSON null when missing.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, Stream image)> RequestSnapshotAsync(uint systemId, ulong? zoneUId = null, ulong? pointUId = null, string ipAddress = null, int? port = null, int? cameraId = null, int? preset = null)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "ZoneId", zoneUId },
				{ "PointId", pointUId },
				{ "IpAddress", ipAddress },
				{ "Port", port },
				{ "CameraId", cameraId },
				{ "Preset", preset }
			};

			// A 60 second timeout replaces the default Timeout for this call only.
			return await FetchBinary<object>("RequestSnapshot", parameters, alternativeTimeout: 60);
		}

		/// <summary>
		/// Blocking form of SetDeviceInfoAsync.
		/// </summary>
		public ReplyHeader SetDeviceInfo(uint systemId, string name, string language = null, string address = null, string locality = null, float? latitude = null, float? longitude = null)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await SetDeviceInfoAsync(systemId, name, language, address, locality, latitude, longitude);
			});

			return res.Result;
		}

		/// <summary>
		/// Coordinates go as Lat and Lng; missing fields are sent as JSON nulls.
		/// </summary>
		public async Task<ReplyHeader> SetDeviceInfoAsync(uint systemId, string name, string language = null, string address = null, string locality = null, float? latitude = null, float? longitude = null)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Name", name },
				{ "Language", language },
				{ "Address", address },
				{ "Locality", locality },
				{ "Lat", latitude },
				{ "Lng", longitude }
			};
			(ReplyHeader header, _) = await FetchData<object>("SetDeviceInfo", parameters);
			return header;
		}

		/// <summary>
		/// Blocking form of ResolveAddressAsync.
		/// </summary>
		public (ReplyHeader replyHeader, GeoInfo geoInfo) ResolveAddress(string address)
		{
			Task<(ReplyHeader replyHeader, GeoInfo geoInfo)> res = Task.Run(async () =>
			{
				return await ResolveAddressAsync(address);
			});

			return res.Result;
		}

		/// <summary>
		/// Reads Data as one GeoInfo object for the given address text.
		/// </summary>
		public async Task<(ReplyHeader replyHeader, GeoInfo geoInfo)> ResolveAddressAsync(string address)
		{
			JObject parameters = new JObject
			{
				{ "Address", address }
			};
			return await FetchData<GeoInfo>("ResolveAddress", parameters);
		}

		/// <summary>
		/// Blocking form of FireSetCoilAsync.
		/// </summary>
		public ReplyHeader FireSetCoil(uint systemId, int coil)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await FireSetCoilAsync(systemId, coil);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends the coil number with the device id; only the header is kept.
		/// </summary>
		public async Task<ReplyHeader> FireSetCoilAsync(uint systemId, int coil)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Coil", coil }
			};

			(ReplyHeader replyHeader, _) = await FetchData<object>("FireSetCoil", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of RequestReportAsync.
		/// </summary>
		public ReplyHeader RequestReport(uint systemId)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await RequestReportAsync(systemId);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends only the device id; the header tells whether the request was accepted.
		/// </summary>
		public async Task<ReplyHeader> RequestReportAsync(uint systemId)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId }
			};

			(ReplyHeader replyHeader, _) = await FetchData<object>("RequestReport", parameters);

			return replyHeader;
		}

		/// <summary>
		/// Blocking form of GetMaintenanceReportAsync.
		/// </summary>
		public (ReplyHeader, Stream) GetMaintenanceReport(uint systemId, FileType type)
		{
			Task<(ReplyHeader, Stream)> res = Task.Run(async () =>
			{
				return await GetMaintenanceReportAsync(systemId, type);
			});

			return res.Result;
		}

		/// <summary>
		/// FileType.XLS sends "xls" and any other value sends "pdf"; the report arrives as a
		/// stream.
		/// </summary>
		public async Task<(ReplyHeader, Stream)> GetMaintenanceReportAsync(uint systemId, FileType type)
		{
			JObject parameters = new JObject
			{
				{ "DeviceId", systemId },
				{ "Type", type == FileType.XLS ? "xls" : "pdf" }
			};

			return await FetchBinary<object>("GetMaintenanceReport", parameters);
		}

		/// <summary>
		/// Blocking form of TestPushAsync.
		/// </summary>
		public ReplyHeader TestPush(string title, string body)
		{
			Task<ReplyHeader> res = Task.Run(async () =>
			{
				return await TestPushAsync(title, body);
			});

			return res.Result;
		}

		/// <summary>
		/// Sends a title and body under those names; only the header is returned.
		/// </summary>
		public async Task<ReplyHeader> TestPushAsync(string title, string body)
		{
			JObject parameters = new JObject
			{
				{ "Title", title },
				{ "Body", body }
			};

			(ReplyHeader replyHeader, _) = await FetchData<object>("TestPush", parameters);

			return replyHeader;
		}

		#endregion

		#region WS
		/// <summary>
		/// Only the Open state counts as connected; Connecting, closing and aborted sockets do not.
		/// </summary>
		public bool IsWSConnected => wsClient != null ? wsClient.State == WebSocketState.Open : false;

		/// <summary> Open a WebSocket connection, start thread and send KeepAlive Message </summary>
		public async Task<bool> WSOpenConnection()
		{
			// Check init
			if (!Initialized)
				throw new TalmenexAPIEXception("API Not Initialized");

			// A failed preliminary check stops the connection attempt before any socket work.
			if (PreliminaryCheck != null && !PreliminaryCheck(out string failMessage))
			{
				if (MustRaiseExceptions)
					throw new WSTalmenexAPIException();

				return false;
			}

			// Any previous connection is closed first, which cancels its loops.
			await WSCloseConnection();

			// Returns false while old loops are still running, since both loops read the shared
			// cancellation source and flags.
			if (!CanRunThreads)
				return false;

			// The loops read this field on each pass, so the guard above ensures that no old loop
			// is still reading it when it is replaced.
			WSCancellationTokenSrc = new CancellationTokenSource();

			// A ClientWebSocket cannot connect a second time, so a fresh one is created for every
			// attempt.
			wsClient = new ClientWebSocket();
			// The connect URI carries a copy of the envelope with Method WebSocketStart, so the
			// current ClientId and Token authenticate the socket.
			JObject jWS = new JObject(jParams)
			{
				["Method"] = "WebSocketStart"
			};

			try
			{
				// Connecting honours the new cancellation token and does not use the REST timeout.
				await wsClient.ConnectAsync(new Uri(WS_URL + "?req=" + HttpUtility.UrlEncode(jWS.ToString(Formatting.None))), WSCancellationTokenSrc.Token);

				if (IsWSConnected)
				{
					// Re-arms WSAbort so a later failure of this connection can raise
					// OnWSAbruptDisconnection again.
					isWSAborted = false;

					// Await response thread - NOTE: Due to .Net limitation, Cancellation + Operation Timeout won't make this async call cancelable
					await Task.Factory.StartNew(async () =>
					{
						// Awaiting StartNew with an async lambda returns once the lambda first
						// awaits, so this loop keeps running after WSOpenConnection moves on.
						isListenerExecuting = true;

						// Buffer, decoder and char array are reused for every message on this
						// connection.
						var buffer = new ArraySegment<byte>(new byte[WSResponseBufferSize]);
						// The decoder keeps state between reads, so a multibyte UTF-8 character
						// split across two reads still decodes correctly.
						var decoder = Encoding.UTF8.GetDecoder();
						// Sized with GetMaxCharCount so that one full buffer of bytes always fits
						// when decoded.
						var chars = new char[Encoding.UTF8.GetMaxCharCount(WSResponseBufferSize)];

						try
						{
							do
							{
								// Each received message marks the socket healthy again.
								IsWSCommunicationOk = true;

								WebSocketReceiveResult result;
								var messageBuilder = new StringBuilder();

								do
								{
									// Waits for the next fragment; cancelling the source ends the
									// wait with OperationCanceledException.
									result = await wsClient.ReceiveAsync(buffer, WSCancellationTokenSrc.Token);
									// Passing EndOfMessage as the flush flag makes the decoder
									// emit any pending bytes at the end of each message.
									messageBuilder.Append(chars, 0, decoder.GetChars(buffer.Array, buffer.Offset, result.Count, chars, 0, result.EndOfMessage));
								}
								while (!result.EndOfMessage && !WSCancellationTokenSrc.IsCancellationRequested);

								// The fragments are joined into one message before it is examined.
								string message = messageBuilder.ToString();

								// Empty or whitespace-only messages are dropped.
								if (!string.IsNullOrWhiteSpace(message))
								{
									// Messages beginning with the keep-alive text are skipped, so
									// keep-alive echoes never reach handlers.
									if (message.Substring(0, WSKeepAliveMsg.Length) != WSKeepAliveMsg)
									{
										// Try parse object
										try
										{
											// Both JSON errors and handler exceptions are
											// swallowed, so one bad message does not end the loop.
											OnWSResponse?.Invoke(JsonConvert.DeserializeObject<WSResponse>(message));
										}
										catch (Exception) { }
									}
								}
							}
							while (!WSCancellationTokenSrc.IsCancellationRequested);

							// Leaves normally when cancellation is seen between messages.
							return;
						}
						catch (OperationCanceledException)
						{
							// Cancellation is a deliberate stop, so OnWSAbruptDisconnection is not
							// raised.
							IsWSCommunicationOk = false;
							return;
						}
						catch (Exception)
						{
							// Any other receive error aborts the socket and raises
							// OnWSAbruptDisconnection through WSAbort.
							WSAbort();
							return;
						}
						finally
						{
							// Clearing the flag here lets a later WSOpenConnection start new
							// loops.
							isListenerExecuting = false;
						}

					}, WSCancellationTokenSrc.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

					// KeepAlive thread
					await Task.Factory.StartNew(async () =>
					{
						// Cleared in finally, and together with the receive flag it gates
						// CanRunThreads.
						isKAExecuting = true;

						try
						{
							// Sends WSKeepAliveMsg every WSWaitForKeepAlive milliseconds until
							// cancelled.
							while (!WSCancellationTokenSrc.IsCancellationRequested)
							{
								// The delay takes the token, so a close or abort wakes the loop
								// immediately.
								await Task.Delay(WSWaitForKeepAlive, WSCancellationTokenSrc.Token);
								// Checked again so no keep-alive is sent right after a
								// cancellation.
								if (WSCancellationTokenSrc.IsCancellationRequested)
									break;
								// Send failures are handled inside the send path, which aborts the
								// socket on WebSocketException.
								await WSSendKeepAliveAsync();
							}
							return;
						}
						catch (OperationCanceledException)
						{
							return;
						}
						catch (Exception)
						{
							// Any other error ends keep-alives silently while the receive loop
							// keeps running.
							return;
						}
						finally
						{
							isKAExecuting = false;
						}
					}, WSCancellationTokenSrc.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

					// Both loops are running now, so true means connected with keep-alives
					// scheduled.
					return true;
				}
				else
				{
					// ConnectAsync returned but the socket did not reach Open.
					return false;
				}
			}
			catch (Exception)
			{
				// A failed connect aborts the socket, which can raise OnWSAbruptDisconnection.
				WSAbort();
				return false;
			}
		}

		/// <summary>
		/// Latch that lets OnWSAbruptDisconnection fire at most once for each connection;
		/// WSOpenConnection resets it after a successful connect.
		/// </summary>
		private bool isWSAborted = false;

		/// <summary>
		/// Acts only when the socket is not in a close handshake: states below CloseSent (None,
		/// Connecting, Open) or above Closed (Aborted) qualify, while CloseSent, CloseReceived and
		/// Closed are left alone.
		/// </summary>
		private void WSAbort()
		{
			if (!isWSAborted)
			{
				if ((wsClient.State < WebSocketState.CloseSent || wsClient.State > WebSocketState.Closed))
				{
					IsWSCommunicationOk = false;
					isWSAborted = true;
					// Cancelling before Abort lets both loops see the stop and exit through their
					// cancellation paths.
					WSCancellationTokenSrc.Cancel();
					wsClient.Abort();
					// Runs on whichever thread detected the failure, whether receive loop, send
					// path or connect.
					OnWSAbruptDisconnection();
				}
			}
		}

		/// <summary> WSSendKeepAlive </summary>
		public bool WSSendKeepAlive()
		{
			// Blocking form of WSSendKeepAliveAsync.
			Task<bool> res = Task.Run(async () => { return await WSSendKeepAliveAsync(); });

			return res.Result;
		}

		/// <summary>
		/// Goes through the normal send path, so it shares the lock and the abort handling.
		/// </summary>
		public async Task<bool> WSSendKeepAliveAsync()
		{
			return await WSSendMessageAsync(WSKeepAliveMsg);
		}

		/// <summary> WSSend </summary>
		public bool WSSendMessage(string message)
		{
			// Blocking form of WSSendMessageAsync.
			Task<bool> res = Task.Run(async () => { return await WSSendMessageAsync(message); });

			return res.Result;
		}

		/// <summary>
		/// Returns false without throwing when the socket is not open.
		/// </summary>
		public async Task<bool> WSSendMessageAsync(string message)
		{
			// Once the instance is no longer initialized, a send also closes the socket, which
			// stops both loops.
			if (!Initialized)
			{
				// Is here because of threads
				await WSCloseConnection();
				return false;
			}

			// Holds the out value of PreliminaryCheck, which this path reads nowhere else.
			string failMessage = "";

			if (IsWSConnected)
			{
				if (PreliminaryCheck != null && !PreliminaryCheck(out failMessage))
				{
					// A failed check marks WebSocket communication as faulted without touching the
					// socket.
					IsWSCommunicationOk = false;

					if (MustRaiseExceptions)
						throw new WSTalmenexAPIException();

					return false;
				}

				// Taken after the checks, so a rejected send never holds the lock.
				await wsSendLock.WaitAsync();
				try
				{
					// Marks the socket healthy before the send; a failure below resets it through
					// WSAbort.
					IsWSCommunicationOk = true;
					// The whole message is sent as one UTF-8 text frame, with endOfMessage true.
					await wsClient.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, endOfMessage: true, WSCancellationTokenSrc.Token);
				}
				catch (WebSocketException)
				{
					// A WebSocketException aborts the connection; other exceptions, such as
					// cancellation, leave the method after the lock is released.
					WSAbort();

					return false;
				}
				finally
				{
					// Released on every path, so a failed send cannot block later senders.
					wsSendLock.Release();
				}

				return true;
			}

			// Not connected: nothing is sent and no error is raised.
			return false;
		}

		/// <summary>
		/// Acts only on an open or connecting socket; otherwise it returns at once.
		/// </summary>
		public async Task WSCloseConnection()
		{
			if (IsWSConnected || wsClient.State == WebSocketState.Connecting)
			{
				// Marked faulted before closing, so LastStatus reports the WebSocket as down.
				IsWSCommunicationOk = false;

				try
				{
					// The close handshake is sent only when the socket holds a non-empty close
					// description; without one, the loops are stopped by cancellation alone.
					if (wsClient.CloseStatusDescription != "" && wsClient.CloseStatusDescription != null)
					{
						await wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, wsClient.CloseStatusDescription, new CancellationTokenSource().Token);
					}

					// Stop threads
					WSCancellationTokenSrc.Cancel();
				}
				catch (OperationCanceledException)
				{
					// A cancelled close ends the method quietly.
					return;
				}
			}
		}
		#endregion
	}
}
