// Stand-in for the engine's web requests, the Input System package, the event system, the UI
// namespace and TextMeshPro: only the members the scripts call, plus Press() for a host to press
// a control and EventSystem.currentSelectedGameObject to read the selection.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        internal readonly byte[] data;

        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandlerBuffer
    {
        internal byte[] data = new byte[0];

        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>Hands the request to HttpClient off the frame loop; the operation is done when it answers.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public string url;
        public string method;
        public UploadHandlerRaw uploadHandler;
        public DownloadHandlerBuffer downloadHandler;
        public Result result { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) =>
            new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var header in headers)
                    {
                        if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                            message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    using HttpResponseMessage response = await client.SendAsync(message);
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    if (downloadHandler != null) downloadHandler.data = body;
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
                catch (Exception)
                {
                    result = Result.ConnectionError;
                }
                // isDone is set from a thread-pool task here, whereas Unity updates a request's
                // operation from its own player loop.
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity's Dispose releases the request's native
        /// resources and its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed;

        public bool wasPressedThisFrame => pressed;

        /// <summary>Host's call: the control reads pressed during the next frame only.</summary>
        public void Press() => InputSystem.pending.Add(this);
    }

    public class KeyControl : ButtonControl
    {
    }

    public class DpadControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public class StickControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }

        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
    }

    public static class InputSystem
    {
        internal static readonly List<ButtonControl> pending = new List<ButtonControl>();
        static readonly List<ButtonControl> pressed = new List<ButtonControl>();

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            T device = new T();
            if (device is Keyboard keyboard) Keyboard.current = keyboard;
            if (device is Gamepad gamepad) Gamepad.current = gamepad;
            return device;
        }

        internal static void NextFrame()
        {
            foreach (ButtonControl c in pressed) c.pressed = false;
            pressed.Clear();
            foreach (ButtonControl c in pending) c.pressed = true;
            pressed.AddRange(pending);
            pending.Clear();
        }

        internal static void ResetDevices()
        {
            NextFrame();
            NextFrame();
            Keyboard.current = null;
            Gamepad.current = null;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The eventSystem argument is ignored, whereas Unity's BaseEventData keeps it for the
        /// handlers to read.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir;

        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() => current = this;

        void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>Deselects the old selection's handlers, then selects the new one's.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // This stub has no guard against a handler changing the selection while this call
            // runs, whereas Unity's EventSystem refuses such a nested selection and logs an error.
            if (selected == currentSelectedGameObject) return;
            GameObject old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            BaseEventData data = new BaseEventData(this);
            // Every component that implements the handler is called here, whereas Unity's event
            // dispatch skips behaviours that are not active and enabled.
            if (old != null)
                foreach (Component c in old.components.ToArray())
                    if (c is IDeselectHandler h) h.OnDeselect(data);
            if (selected != null)
                foreach (Component c in selected.components.ToArray())
                    if (c is ISelectHandler h) h.OnSelect(data);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
