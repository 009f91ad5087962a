/*
 * Runs the add-in outside PowerPoint's loader. It opens the deck named by the first argument,
 * connects the application through Connect as PowerPoint would, and runs PowerPointProcessor with
 * limits from Settings and the output folder from the second argument. It then prints the response
 * as indented JSON.
 */
using Extensibility;
using PowerPointComAddIn.Models;
using PowerPointComAddIn.Services.Processor;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace PowerPointComAddIn.Example
{
    /// <summary>
    /// Plays PowerPoint's part: opens a deck, loads the add-in and runs the processor on it.
    /// Usage: Example DECK.pptx OUTPUT_FOLDER
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var application = new PowerPoint.Application();
            // Open makes this deck the application's active presentation. With fewer than two
            // arguments, args throws IndexOutOfRangeException here or at args[1].
            application.Presentations.Open(args[0]);
            Array custom = Array.Empty<object>();
            // Connect ignores the add-in instance, so null! only satisfies the nullable check.
            new Connect().OnConnection(application, ext_ConnectMode.ext_cm_Startup, null!, ref custom);

            var settings = new Settings();
            var model = new PptProcessorModel
            {
                OutputFolder = args[1],
                maxNoOfSlides = settings.maxNoOfSlides,
                processingTimeOut = settings.processingTimeOut,
                PptToVideoResponseModel = new PptToVideoResponseModel()
            };
            await new PowerPointProcessor().Process(model);
            Console.WriteLine(JsonSerializer.Serialize(model.PptToVideoResponseModel, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
