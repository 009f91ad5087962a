/*
 * Plain data types for a PowerPoint-to-video job. PptToVideoModel carries a request.
 * PptProcessorModel carries one run's folders and limits, and it holds the PptToVideoResponseModel
 * that PowerPointProcessor.Process fills with success, JSON data, metrics and orientation.
 * PptToVideoResponseModelItem describes one exported slide, and PptToVideoError is an error
 * payload. The remaining types hold an error code on an exception, storage settings and
 * configuration defaults.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PowerPointComAddIn.Models
{
    /// <summary>
    /// PowerPointProcessor.Process reads OutputFolder, maxNoOfSlides and processingTimeOut from
    /// this object and writes every outcome into PptToVideoResponseModel.
    /// </summary>
    public class PptProcessorModel
    {
        public PptToVideoModel PptToVideoModel { get; set; }
        /// <summary>
        /// Must be assigned before calling Process, which writes success, data, metrics and
        /// orientation into it without creating it.
        /// </summary>
        public PptToVideoResponseModel PptToVideoResponseModel { get; set; }
        public string OutputFolder { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string OutputFilePath { get; set; } = string.Empty;
        public string InputFilePath { get; set; } = string.Empty;
        public string article_response_id { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 0. The check is a strict greater-than, so a limit of 90 accepts 90 slides
        /// and rejects 91, and an unset value rejects any deck that has slides.
        /// </summary>
        public int maxNoOfSlides { get; set; }

        /// <summary>
        /// Milliseconds compared against one stopwatch started at the top of Process. The check
        /// happens only while waiting for a slide video, so the time already spent on retries and
        /// earlier slides counts against it.
        /// </summary>
        public int processingTimeOut { get; set; }
    }

    public class PptToVideoModel
    {
        public string taskId { get; set; } = string.Empty;
        public string pptUrl { get; set; } = string.Empty;
        public string userId { get; set; } = string.Empty;
        public string teamId { get; set; } = string.Empty;
        public string projectId { get; set; } = string.Empty;
        public string notificationListner { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
    }

    public class PptToVideoResponseModel
    {
        public bool success { get; set; }
        /// <summary>
        /// Holds the JSON array of slide items on success, or an error object: either error_code
        /// and error_message, or error and error_code.
        /// </summary>
        public JsonNode data { get; set; }
        public PptProcessorMetrics metrics { get; set; }
        public string article_response_id { get; set; } = string.Empty;
        /// <summary>
        /// The processor's MsoOrientation value cast to int.
        /// </summary>
        public int orientation { get; set; }
        public string presentationName { get; set; } = string.Empty;
        public bool useSpeakerNotesForNarration { get; set; }
    }

    public class PptProcessorMetrics
    {
        /// <summary>
        /// Total elapsed milliseconds, retries included.
        /// </summary>
        public long processingTime { get; set; }
        public int noOfSlides { get; set; }
        public int noOfImages { get; set; }
        public int noOfVideos { get; set; }
    }

    public class PptToVideoError
    {
        /// <summary>
        /// System.Text.Json writes these names unchanged, so they appear as written in the response
        /// JSON.
        /// </summary>
        public string error_code { get; set; } = string.Empty;
        public string error_message { get; set; } = string.Empty;
    }

    /// <summary>
    /// index is the 1-based slide number as text. image and video are local output paths, and video
    /// stays null for slides without animations.
    /// </summary>
    public class PptToVideoResponseModelItem
    {
        public string index { get; set; } = string.Empty;
        public string? image { get; set; }
        public string? text { get; set; }
        public string? speakerNotes { get; set; }
        public string? video { get; set; }
    }
    public class ServiceException : Exception
    {
        public string ErrorCode { get; }

        public ServiceException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceException(string errorCode, string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Adds ErrorCode to the message and stack trace. The exception type name and inner
        /// exception are not included.
        /// </summary>
        public override string ToString()
        {
            return $"ErrorCode: {ErrorCode}, Message: {Message}, StackTrace: {StackTrace}";
        }
    }

    public class AzureBlobStorageSettings
    {
        public string ConnectionString { get; set; } = string.Empty;
        public string ContainerName { get; set; } = string.Empty;
        public string Cdn { get; set; } = string.Empty;
        public string BlobUrl { get; set; } = string.Empty;
    }

    public class Settings
    {
        public string bucketName { get; set; } = string.Empty;
        public string region { get; set; } = string.Empty;
        public string userBucketName { get; set; } = string.Empty;
        public string userBucketCDN { get; set; } = string.Empty;
        /// <summary>
        /// Default limits: 90 slides and a timeout value of 600000.
        /// </summary>
        public int maxNoOfSlides { get; set; } = 90;
        public int processingTimeOut { get; set; } = 600000;
        public string tempDirPath { get; set; } = string.Empty;
        public string braletoApiUrl { get; set; } = string.Empty;
        public string r2CdnUrl { get; set; } = string.Empty;
        public string webAppUrl { get; set; } = string.Empty;
        public string debugLevel { get; set; } = "production";
    }
}
