/*
 * Holds one message's settings, fixed at construction with the text upper-cased, plus playback
 * state that the display advances each frame. ShouldRemove judges from that state whether the
 * message is done. A timed-out message either ends at once or first goes through a blank clearing
 * phase, and a scrolling message ends once its repeat count is reached. Reset rewinds the playback
 * state when the message starts or resumes.
 */
using System;
using Serilog;

namespace GP38Scripts.DotMatrix;

public class DotMatrixMessage
{
    private static readonly ILogger _logger = Log.ForContext<DotMatrixMessage>();
    
    public string Text { get; private set; }
    public bool IsScrolling { get; private set; }
    public bool IsFlashing { get; private set; }
    public float FlashFrequency { get; private set; }
    public bool IsUrgent { get; private set; }
    public bool ClearsQueue { get; private set; }
    public float DisplayTime { get; private set; }
    public int ScrollRepeatCount { get; private set; }
    public bool ClearBeforeNext { get; private set; }
    public float ClearTime { get; private set; }
    
    // State tracking
    public float TimeDisplayed { get; set; } = 0f;
    public float ScrollPosition { get; set; } = 0f;
    public int CurrentScrollCount { get; set; } = 0;
    public bool IsFlashVisible { get; set; } = true;
    public float LastFlashTime { get; set; } = 0f;
    public float StaticScrollPauseTime { get; set; } = 0f;
    public bool IsClearing { get; set; } = false;
    public float ClearTimeElapsed { get; set; } = 0f;
    public bool HasReachedEnd { get; set; } = false;
    public bool HasStartedScrolling { get; set; } = false;
    
    public DotMatrixMessage(string text, bool isScrolling = false, bool isFlashing = false, float flashFrequency = 1f,
                 bool isUrgent = false, bool clearsQueue = false, float displayTime = -1f,
                 int scrollRepeatCount = 1, bool clearBeforeNext = false, float clearTime = 1f)
    {
        // Upper-casing makes lower-case input use the same glyph patterns as upper case.
        Text = text.ToUpper();
        IsScrolling = isScrolling;
        IsFlashing = isFlashing;
        FlashFrequency = flashFrequency;
        IsUrgent = isUrgent;
        ClearsQueue = clearsQueue;
        DisplayTime = displayTime;
        ScrollRepeatCount = scrollRepeatCount;
        ClearBeforeNext = clearBeforeNext;
        ClearTime = clearTime;
    }
    
    /// <summary>
    /// The clearing phase is checked first, so once it starts, only ClearTime decides removal.
    /// </summary>
    public bool ShouldRemove(int displayWidth)
    {
        try
        {
            if (IsClearing)
            {
                return ClearTimeElapsed >= ClearTime;
            }
            
            // A DisplayTime of zero or less turns off the timeout. A static message without one
            // stays until it is skipped, replaced by an urgent message, or cleared by a
            // clearsQueue message.
            if (DisplayTime > 0 && TimeDisplayed >= DisplayTime)
            {
                // This returns false once and sets IsClearing; later calls take the clearing
                // branch above.
                if (ClearBeforeNext)
                {
                    IsClearing = true;
                    return false;
                }
                return true;
            }
            
            if (IsScrolling)
            {
                // A ScrollRepeatCount of zero or less ends a scrolling message on its first check.
                return CurrentScrollCount >= ScrollRepeatCount;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixMessage: Error checking if DotMatrix message should be removed: {ErrorMessage}", ex.Message);
            // A failed check counts as finished, so the display moves on.
            return true;
        }
    }
    
    public void Reset()
    {
        try
        {
            TimeDisplayed = 0f;
            ScrollPosition = 0f;
            CurrentScrollCount = 0;
            IsFlashVisible = true;
            LastFlashTime = 0f;
            StaticScrollPauseTime = 0f;
            IsClearing = false;
            ClearTimeElapsed = 0f;
            HasReachedEnd = false;
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixMessage: Error resetting DotMatrix message: {ErrorMessage}", ex.Message);
        }
    }
}
