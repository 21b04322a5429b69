/*
 * Reads values from the Services section of services.ini in the data folder, with a one-slot
 * semaphore so loading and lookups never overlap. LoadFile must run before lookups return
 * anything; if the file is absent, each lookup yields null and callers fall back to their
 * defaults. GetString and GetInt add defaults on top of the indexer.
 */
using System.IO;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using Core.Common;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace Core.Core;

public class ServicesIniFileHandler {
   public const string FileName = "services.ini";

   private readonly ILogger<ServicesIniFileHandler> _logger;
   private readonly SemaphoreSlim _mutex;
   /// <summary>
   /// Parsed file contents; null before loading or when the file is missing.
   /// </summary>
   private IniData _data;

   public ServicesIniFileHandler(ILogger<ServicesIniFileHandler> logger) {
      _logger = logger;
      _mutex = new SemaphoreSlim(1);
   }

   // Ini key names
   public const string ProxyPort = "proxy.port";

   public const string MessagesScheme = "platform.messages.scheme";
   public const string MessagesHostname = "platform.messages.hostname";
   public const string MessagesPort = "platform.messages.port";
   public const string MessagesUrl = "platform.messages.url";

   public string this[string keyName] {
      get {
         try {
            _mutex.Wait();
            // With no loaded data, the null-conditionals make this null rather than throwing.
            var value = _data?["Services"]?[keyName];
            if (value == null)
               return null;

            // One pair of surrounding double quotes is stripped, so "8090" becomes 8090; a single
            // quote character alone is kept because the length must exceed 1.
            if (value.Length > 1 && value.StartsWith('"') && value.EndsWith('"')) {
               value = value.Substring(1, value.Length - 2);
            }

            return value;
         } finally {
            _mutex.Release();
         }
      }
   }

   public void LoadFile() {
      try {
         _mutex.Wait();
         // Loads the ini file using the IniParser NuGet package
         var filePath = Path.Combine(PathManager.PathToFennonoData, FileName);
         if (!File.Exists(filePath)) {
            _logger.LogWarning("Services.ini not found. Skipping parsing. Default values could be used.");
            _data = null;
            return;
         }

         ParseIniFile(filePath);
      } finally {
         _mutex.Release();
      }
   }

   private void ParseIniFile(string filePath) {
      try {
         // Parsing the file
         var parser = new FileIniDataParser();
         _data = parser.ReadFile(filePath);
      } catch (ParsingException e) {
         _logger.LogWarning(e, "Service Ini file could not be parsed.");
         // The assignment to _data never ran, so a malformed file leaves the previously loaded
         // data in place.
         throw;
      }
   }

   public string GetString(string key, string def = null) {
      return this[key] ?? def;
   }

   public int GetInt(string key, int def = 0) {
      // Missing or non-numeric values such as abc return def.
      return int.TryParse(this[key], out var value) ? value : def;
   }
}
