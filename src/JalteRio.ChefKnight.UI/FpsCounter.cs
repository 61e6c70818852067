/*
 * Shows two rolling frame-rate averages, over about 1 second and 15 seconds of unscaled time, and
 * rewrites the text once per second. Each frame's delta goes into both queues, and a running
 * duration and frame count are kept for each queue. TrimWindow drops the oldest samples until a
 * window's duration fits its limit, and OnEnable clears everything so a re-enabled counter starts
 * fresh.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace JalteRio.ChefKnight.UI;

[RequireComponent(typeof(TMP_Text))]
public sealed class FpsCounter : MonoBehaviour {

    private const float SHORT_AVERAGE_SECONDS = 1.0f;
    private const float LONG_AVERAGE_SECONDS = 15.0f;

    [SerializeField] private TMP_Text _text;
    
    private readonly Queue<FrameSample> _shortSamples = new();
    private readonly Queue<FrameSample> _longSamples = new();

    private float _shortWindowDuration;
    private int _shortWindowFrames;
    private float _longWindowDuration;
    private int _longWindowFrames;
    
    /// <summary>
    /// Starts at zero so the first Update after enabling rewrites the text at once.
    /// </summary>
    private float _timeUntilRefresh;

    private void Awake() {
        if (!_text)
            _text= GetComponent<TMP_Text>();
    }

    private void OnEnable() {
        _shortSamples.Clear();
        _longSamples.Clear();
        _shortWindowDuration = 0.0f;
        _shortWindowFrames = 0;
        _longWindowDuration = 0.0f;
        _longWindowFrames = 0;
        _timeUntilRefresh = 0.0f;
        UpdateText();
    }

    private void Update() {
        float deltaTime = Time.unscaledDeltaTime;
        // A zero delta, as on a stalled frame, is skipped so it cannot inflate the frame count
        // without adding time.
        if (deltaTime <= 0.0f)
            return;
        
        var sample = new FrameSample(deltaTime);
        _shortSamples.Enqueue(sample);
        _longSamples.Enqueue(sample);
        _shortWindowDuration += deltaTime;
        _shortWindowFrames++;
        _longWindowDuration += deltaTime;
        _longWindowFrames++;
        
        TrimWindow(_shortSamples, SHORT_AVERAGE_SECONDS, ref _shortWindowDuration, ref _shortWindowFrames);
        TrimLongWindow();

        _timeUntilRefresh -= deltaTime;
        if (_timeUntilRefresh > 0.0f)
            return;

        // Text refreshes every second of unscaled time, while the windows are updated every frame.
        _timeUntilRefresh = 1.0f;
        UpdateText();
    }

    private void TrimLongWindow() {
        TrimWindow(_longSamples, LONG_AVERAGE_SECONDS, ref _longWindowDuration, ref _longWindowFrames);
    }

    private static void TrimWindow(Queue<FrameSample> samples, float maxDuration, ref float duration, ref int frames) {
        // A window can end slightly under its limit: at 1.02 s with 16 ms oldest samples, one
        // removal gives 1.004 and a second gives 0.988.
        while (duration > maxDuration && samples.Count > 0) {
            var removedSample = samples.Dequeue();
            duration -= removedSample.DeltaTime;
            frames--;
        }
    }

    private void UpdateText() {
        // The "00" format pads to two digits, and GetAverageFps caps the value at 99, so the field
        // stays two characters wide.
        _text.text = $"FPS: {GetAverageFps(_shortWindowFrames, _shortWindowDuration):00}\n" +
                     $"AVG(15s): {GetAverageFps(_longWindowFrames, _longWindowDuration):00}";
    }

    private static int GetAverageFps(int frames, float duration) {
        if (frames <= 0 || duration <= 0.0f)
            return 0;

        // For example, 60 frames in 1.0 s gives 60, and 200 frames in 1.0 s is clamped to 99.
        return Mathf.Clamp(Mathf.RoundToInt(frames / duration), 0, 99);
    }

    private readonly struct FrameSample {
        public readonly float DeltaTime;

        public FrameSample(float deltaTime) {
            DeltaTime = deltaTime;
        }
    }
}
