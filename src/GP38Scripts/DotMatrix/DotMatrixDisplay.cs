/*
 * Drives a grid of named child renderers as a dot-matrix sign that shows one message at a time.
 * EnqueueMessage either queues a message or, for an urgent one, replaces the current message and
 * keeps the interrupted one so it can resume afterwards. SkipMessage uses the same hand-back. Each
 * frame Update takes the next queued message when idle and passes it to UpdateCurrentMessage,
 * which applies flashing, picks the scrolling or static layout, then asks the message whether it
 * is finished. Both layouts blank the grid and redraw through DrawScrollingText, DrawCharacter and
 * SetDot. InitializeDisplay must collect the renderers before any drawing.
 */
using System;
using System.Collections.Generic;
using Serilog;
using UnityEngine;

namespace GP38Scripts.DotMatrix;

public class DotMatrixDisplay : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<DotMatrixDisplay>();
    
    /// <summary>
    /// Must match the child dots: 50 by 7 means 350 renderers named Dot.000 to Dot.349.
    /// </summary>
    public int width = 50;
    /// <summary>
    /// Glyphs are always drawn seven rows tall, and SetDot drops any row at or beyond height.
    /// </summary>
    public int height = 7;
    /// <summary>
    /// Dots per second for scrolling messages; staticScrollSpeed and staticScrollPauseTime apply
    /// only to static text too wide to fit.
    /// </summary>
    public float scrollSpeed = 40f;
    public float staticScrollSpeed = 40f;
    public float staticScrollPauseTime = 1f;
    public Texture2D onTexture;
    
    /// <summary>
    /// Indexed column by column as x * height + y; entries stay null for dots that were not found,
    /// and every draw skips them.
    /// </summary>
    private Renderer[] dotRenderers;
    /// <summary>
    /// One block is reused for every lit dot; GetPropertyBlock refills it from the renderer before
    /// each use.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;
    private Material sharedMaterial;
    
    private Queue<DotMatrixMessage> messageQueue = new Queue<DotMatrixMessage>();
    private DotMatrixMessage currentMessage = null;
    /// <summary>
    /// Holds a single interrupted message, so only one level of interruption can resume.
    /// </summary>
    private DotMatrixMessage previousMessage = null;
    
    private static readonly int MainTexProperty = Shader.PropertyToID("_MainTex");
    /// <summary>
    /// Each pattern is read as [row, column], seven rows by five columns.
    /// </summary>
    private static readonly Dictionary<char, bool[,]> CharacterPatterns = DotMatrixPatterns.Characters;
    
    private void Start()
    {
        try
        {
            InitializeDisplay();
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error starting DotMatrixDisplay: {ErrorMessage}", ex.Message);
        }
    }
    
    /// <summary>
    /// Arguments pass straight to DotMatrixMessage; a displayTime of zero or less means no time
    /// limit. If construction throws, for example on null text, the catch below logs it and nothing
    /// is queued.
    /// </summary>
    public void EnqueueMessage(string text, bool isScrolling = false, bool isFlashing = false, float flashFrequency = 1f, 
                         bool isUrgent = false, bool clearsQueue = false, float displayTime = -1f, 
                         int scrollRepeatCount = 1, bool clearBeforeNext = false, float clearTime = 1f)
    {
        try
        {
            DotMatrixMessage message = new DotMatrixMessage(text, isScrolling, isFlashing, flashFrequency,
                                                 isUrgent, clearsQueue, displayTime, scrollRepeatCount, clearBeforeNext, clearTime);
        
            // Clearing happens before the urgent check, so an urgent message that also clears the
            // queue still sets previousMessage only if a current message survived. Here none does,
            // and the interrupted message is dropped too, so nothing resumes.
            if (clearsQueue)
            {
                messageQueue.Clear();
                currentMessage = null;
                previousMessage = null;
            }
        
            // An urgent message takes over at once. If the current message is itself urgent, it
            // becomes previousMessage and the message it had interrupted is lost.
            if (isUrgent)
            {
                if (currentMessage != null)
                {
                    previousMessage = currentMessage;
                }
                currentMessage = message;
            }
            else
            {
                messageQueue.Enqueue(message);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error enqueuing DotMatrix message: {ErrorMessage}", ex.Message);
        }
    }
    
    /// <summary>
    /// Unlike normal completion, a resumed message is not reset here, so it continues from its
    /// saved scroll position and timers. With nothing to resume, the next queued message starts on
    /// the next Update.
    /// </summary>
    public void SkipMessage()
    {
        try
        {
            if (currentMessage != null)
            {
                if (currentMessage.IsUrgent && previousMessage != null)
                {
                    // We set the current message to the previous one so it can resume
                    currentMessage = previousMessage;
                    // We reset the previous message to null
                    previousMessage = null;
                }
                else
                {
                    currentMessage = null;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error skipping DotMatrix message: {ErrorMessage}", ex.Message);
        }
    }
    
    private void Update()
    {
        try
        {
            // Reset runs as a message is dequeued, so its playback always starts from a clean
            // state.
            if (currentMessage == null && messageQueue.Count > 0)
            {
                currentMessage = messageQueue.Dequeue();
                currentMessage.Reset();
            }
            
            if (currentMessage != null)
            {
                UpdateCurrentMessage();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error in DotMatrixDisplay Update: {ErrorMessage}", ex.Message);
        }
    }
    
    private void UpdateCurrentMessage()
    {
        try
        {
            // Time keeps counting on flash-off frames, so DisplayTime includes the hidden periods.
            currentMessage.TimeDisplayed += Time.deltaTime;
            
            if (currentMessage.IsFlashing)
            {
                float timeSinceLastFlash = Time.time - currentMessage.LastFlashTime;
                // With FlashFrequency 2 the text toggles every 0.5 s. A frequency of 0 gives an
                // infinite interval in float maths, so it never toggles. LastFlashTime starts at
                // 0, so the first interval is measured from game start.
                if (timeSinceLastFlash >= (1f / currentMessage.FlashFrequency))
                {
                    currentMessage.IsFlashVisible = !currentMessage.IsFlashVisible;
                    currentMessage.LastFlashTime = Time.time;
                }
                
                // Returning here skips both drawing and the removal check, so an expired message
                // is only removed on a visible frame.
                if (!currentMessage.IsFlashVisible)
                {
                    Clear();
                    return;
                }
            }
            
            if (currentMessage.IsScrolling)
            {
                HandleScrollingMessage();
            }
            else
            {
                HandleStaticMessage();
            }
            
            // Checked after drawing, so the final frame is still shown. A resumed message is reset
            // here and restarts from its beginning.
            if (currentMessage.ShouldRemove(width))
            {
                if (currentMessage.IsUrgent && previousMessage != null)
                {
                    // We set the current message to the previous one so it can resume
                    currentMessage = previousMessage;
                    // We reset the previous message to null
                    previousMessage = null;
                    // We reset the message timing and display loop count
                    currentMessage.Reset();
                }
                else
                {
                    currentMessage = null;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error updating current DotMatrix message: {ErrorMessage}", ex.Message);
        }
    }
    
    private void HandleScrollingMessage()
    {
        try
        {
            // After Reset the position is 0, so the first pass starts with the text at the left
            // edge. Later passes restart at width, just off the right edge.
            currentMessage.ScrollPosition -= scrollSpeed * Time.deltaTime;
            
            // Calculate text width (5 pixels + 1 space per character)
            float textWidth = currentMessage.Text.Length * 6;
            
            // When text has scrolled completely off screen
            if (currentMessage.ScrollPosition < -textWidth)
            {
                // For "HELLO" (30 wide) with two repeats: after passing -30 the count becomes 1
                // and the text restarts at 50. After the second pass the count is 2, the position
                // stays put, and ShouldRemove returns true.
                currentMessage.CurrentScrollCount++;
                if (currentMessage.CurrentScrollCount < currentMessage.ScrollRepeatCount)
                {
                    currentMessage.ScrollPosition = width;
                }
            }
            
            Clear();
            DrawScrollingText(currentMessage.Text, currentMessage.ScrollPosition);
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error handling scrolling DotMatrix message: {ErrorMessage}", ex.Message);
        }
    }
    
    private void HandleStaticMessage()
    {
        try
        { 
            // ShouldRemove sets IsClearing when a ClearBeforeNext message times out. The grid
            // stays blank until ClearTimeElapsed reaches ClearTime.
            if (currentMessage.IsClearing)
            {
                Clear();
                currentMessage.ClearTimeElapsed += Time.deltaTime;
                return;
            }
            
            Clear();
            
            // Calculate text width (5 pixels + 1 space per character)
            float textWidth = currentMessage.Text.Length * 6;
            
            // Eight characters give 48 columns, which fit in 50, so the offset is (50 - 48) / 2 =
            // 1.
            if (textWidth <= width)
            {
                // Text fits - center it and stay static
                float centerOffset = (width - textWidth) / 2;
                DrawScrollingText(currentMessage.Text, centerOffset);
            }
            else
            {
                // Text doesn't fit - handle scrolling with pauses
                if (!currentMessage.HasStartedScrolling)
                {
                    // Initial pause at start
                    currentMessage.StaticScrollPauseTime += Time.deltaTime;
                    if (currentMessage.StaticScrollPauseTime >= staticScrollPauseTime)
                    {
                        currentMessage.HasStartedScrolling = true;
                        currentMessage.StaticScrollPauseTime = 0f;
                    }
                    DrawScrollingText(currentMessage.Text, 0f);
                }
                else if (!currentMessage.HasReachedEnd)
                {
                    // Scrolling phase
                    currentMessage.ScrollPosition -= staticScrollSpeed * Time.deltaTime;
                    
                    // Ten characters are 60 wide, so scrolling stops at -10; at 40 dots per second
                    // that takes 0.25 s.
                    if (currentMessage.ScrollPosition <= -(textWidth - width))
                    {
                        // We've reached the end of the text, we stop exactly at the point where the last character is visible
                        currentMessage.ScrollPosition = -(textWidth - width);
                        currentMessage.HasReachedEnd = true;
                        currentMessage.StaticScrollPauseTime = 0f;
                    }
                    
                    DrawScrollingText(currentMessage.Text, currentMessage.ScrollPosition);
                }
                else
                {
                    // End pause
                    currentMessage.StaticScrollPauseTime += Time.deltaTime;
                    if (currentMessage.StaticScrollPauseTime >= staticScrollPauseTime)
                    {
                        // We reset to start position with static pause
                        currentMessage.ScrollPosition = 0f;
                        currentMessage.HasStartedScrolling = false;
                        currentMessage.HasReachedEnd = false;
                        currentMessage.StaticScrollPauseTime = 0f;
                    }
                    DrawScrollingText(currentMessage.Text, currentMessage.ScrollPosition);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("DotMatrixDisplay: Error handling static DotMatrix message: {ErrorMessage}", ex.Message);
        }
    }
    
    private void InitializeDisplay()
    {
        // The array is sized from width and height as they are when Start runs.
        dotRenderers = new Renderer[width * height];
        propertyBlock = new MaterialPropertyBlock();
        
        // Get the shared material from the first dot
        Transform firstDot = transform.Find("Dot.000");
        if (firstDot != null)
        {
            var renderer = firstDot.GetComponent<Renderer>();
            if (renderer != null)
            {
                sharedMaterial = renderer.sharedMaterial;
            }
        }
    
        // Get all dot renderers
        for (int i = 0; i < width * height; i++)
        {
            // Three-digit padding turns 7 into "Dot.007". Dots must be named in the same
            // column-by-column order that SetDot uses.
            string dotName = $"Dot.{i:000}";
            Transform dotTransform = transform.Find(dotName);
            if (dotTransform != null)
            {
                dotRenderers[i] = dotTransform.GetComponent<Renderer>();
            }
            else
            {
                _logger.Error("DotMatrixDisplay: Could not find dot: {DotName}", dotName);
            }
        }
    }
    
    private void DrawScrollingText(string text, float startXPosition)
    {
        // Flooring rounds negative fractions down, so -0.5 becomes column -1 rather than 0.
        int firstCharX = Mathf.FloorToInt(startXPosition);
        
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A character with no pattern draws nothing but still takes up six columns, because
            // positions come from the index i.
            if (CharacterPatterns.TryGetValue(c, out bool[,] charPattern))
            {
                int charX = firstCharX + (i * 6);
                
                // Check if character is at least partially visible
                if (charX + 5 >= 0 && charX < width)
                {
                    // DrawCharacter clips column by column, so a glyph partly off either edge
                    // shows only its on-screen columns.
                    DrawCharacter(charPattern, charX);
                }
            }
        }
    }
    
    private void DrawCharacter(bool[,] pattern, int startX)
    {
        // Draw the full 5x7 character pattern
        for (int x = 0; x < 5; x++)
        {
            for (int y = 0; y < 7; y++)
            {
                int displayX = startX + x;
                // Only draw pixels that are within the display bounds
                if (displayX >= 0 && displayX < width)
                {
                    // Only the five glyph columns are written; the spacing column keeps the blank
                    // state set by Clear.
                    SetDot(displayX, y, pattern[y, x]);
                }
            }
        }
    }

    private void SetDot(int x, int y, bool state)
    {
        if (x >= 0 && x < width && y >= 0 && y < height)
        {
            // For x = 2, y = 3 and height 7, the index is 17, which is the dot named Dot.017.
            int index = x * height + y;
            if (dotRenderers[index] != null)
            {
                if (state)
                {
                    // When dot is ON
                    dotRenderers[index].GetPropertyBlock(propertyBlock);
                    propertyBlock.SetTexture(MainTexProperty, onTexture);
                    dotRenderers[index].SetPropertyBlock(propertyBlock);
                }
                else
                {
                    // When dot is OFF, remove our property block to revert to base material
                    dotRenderers[index].SetPropertyBlock(null);
                }
            }
        }
    }

    private void Clear()
    {
        // Every frame's drawing starts here, so only the dots lit since the last Clear stay on.
        for (int i = 0; i < dotRenderers.Length; i++)
        {
            if (dotRenderers[i] != null)
            {
                // Remove the property block to revert to base material
                dotRenderers[i].SetPropertyBlock(null);
            }
        }
    }
}
