/*
 * Exposes authenticated HTTP endpoints under /api/v1/filesystem for listing mount points,
 * browsing, creating, renaming and deleting directories and files, reading and writing file
 * contents, and ejecting a mount. All disk work is handed to IFileSystemService. Each action first
 * rejects empty input and, for most actions, input that ValidatePath refuses. It then
 * canonicalizes the path through the service and calls the matching service method. Any exception
 * is logged as a warning and turned into a generic Problem response, so the client sees a fixed
 * message while the exception itself goes only to the log.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
    /// <summary>
    /// Applies to every action below, so no endpoint in this controller answers unauthenticated
    /// requests; action routes are appended to the route prefix.
    /// </summary>
    [Authorize]
    [Route("/api/v1/filesystem")]
    [ApiController]
    public class FileSystemController : ControllerBase
    {
        private readonly ILogger<FileSystemController> _logger;
        /// <summary>
        /// Performs validation, canonicalization, I/O and DTO conversion for every action; the
        /// controller keeps no state of its own beyond these two injected services.
        /// </summary>
        private readonly IFileSystemService _fileSystemService;

        public FileSystemController(ILogger<FileSystemController> logger, IFileSystemService fileSystemService)
        {
            _logger = logger;
            _fileSystemService = fileSystemService;
        }

        /// <summary>
        /// Detect mounted removable drive or USB stick. 
        /// </summary>
        [HttpGet("usb")]
        [ProducesResponseType(200)]
        public ActionResult<List<string>> GeUsbMountPoints()
        {
            try
            {
                // ToList forces enumeration inside the try, so errors raised while enumerating
                // mount points reach the catch instead of surfacing later during serialization.
                return Ok(_fileSystemService.GetMountPoints().ToList());
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to get USB mount points.");
                // Problem without a status code produces a 500 response carrying this fixed detail
                // text.
                return Problem("Unable to get connected USB devices.");
            }
        }

        /// <summary>
        /// Get files and folders in the specified directory.
        /// </summary>
        [HttpGet("dir")]
        [ProducesResponseType(200)]
        public ActionResult<List<FileElementDto>> GetDirectory([FromQuery] string path)
        {
            // Directory browsing and device navigation is allowed, some devices use file URIs to X storage (USB), so validation is only against empty paths
            if (string.IsNullOrEmpty(path))
            {
                // Reached only for null or empty input, so the message always shows empty quotes.
                return ValidationProblem($"Invalid path: '{path}'.");
            }

            try
            {
                // GetDirectory never calls ValidatePath, so any location that canonicalizes
                // successfully can be listed.
                path = _fileSystemService.Canonicalize(path);
                // Get directory
                var directory = _fileSystemService.GetDirectoryInfo(path);

                // A null directory yields an empty list with a success status rather than an
                // error.
                if (directory != null)
                {
                    // Sort the two sets individualy, then combine, to ensure that folders are sorted and unique to files. This keeps folders always at the top in the list.
                    var directories = directory.GetDirectories().OrderBy(x => x.Name).Select(_fileSystemService.ConvertToDto);
                    // Files are sorted by name separately from folders. For example, folders b and
                    // a with files c.txt and a.txt come out as a, b, a.txt, c.txt.
                    var files = directory.GetFiles().OrderBy(x => x.Name).Select(_fileSystemService.ConvertToDto);
                    // Concat keeps every folder ahead of every file, and ToList runs the lazy
                    // GetDirectories and GetFiles enumeration inside the try so I/O failures are
                    // caught.
                    return directories.Concat(files).ToList();
                }

                return new List<FileElementDto>();
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to get directory.");
                return Problem("Unable to read directory");
            }
        }

        /// <summary>
        /// Create new directory in the specified location.
        /// </summary>
        [HttpPost("dir")]
        [ProducesResponseType(200)]
        public ActionResult<FileElementDto> CreateDirectory([FromForm] string path, [FromForm] string name)
        {
            // Directory management (create, delete and rename) is only allowed in $HOME (depending on platform).
            if (string.IsNullOrEmpty(path) || !_fileSystemService.ValidatePath(path))
            {
                // Both the parent path and the new name must pass ValidatePath before anything
                // touches the disk.
                return ValidationProblem($"Invalid path: '{path}'.");
            }

            if (string.IsNullOrEmpty(name) || !_fileSystemService.ValidatePath(name))
            {
                return ValidationProblem($"Invalid directory name: '{name}'.");
            }

            try
            {
                path = _fileSystemService.Canonicalize(path);
                // Only the parent path is canonicalized; the name is passed unchanged and the
                // service joins the two.
                var directory = _fileSystemService.CreateDirectory(path, name);
                return _fileSystemService.ConvertToDto(directory);
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to create directory.");
                return Problem("Unable to create directory.");
            }
        }

        /// <summary>
        /// Deletes a directory at the specified location.
        /// </summary>
        [HttpDelete("dir")]
        [ProducesResponseType(200)]
        public IActionResult DeleteDirectory([FromQuery] string path)
        {
            // Directory management (create, delete and rename) is only allowed in $HOME (depending on platform).
            if (string.IsNullOrEmpty(path) || !_fileSystemService.ValidatePath(path))
            {
                return ValidationProblem($"Invalid path: '{path}'.");
            }

            try
            {
                path = _fileSystemService.Canonicalize(path);
                // The service reports failure with false instead of throwing, so that case is
                // converted to an exception below.
                if (_fileSystemService.DeleteDirectory(path))
                {
                    return Ok();
                }
                else
                {
                    // The thrown exception is caught by this method's own catch, so a missing
                    // directory gives the same logged 500 response as any other failure.
                    throw new IOException($"directory not found: '{path}'");
                }
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to delete directory.");
                return Problem("Unable to delete directory.");
            }
        }

        /// <summary>
        /// Renames a directory with the specified location and new value.
        /// </summary>
        [HttpPut("dir")]
        [ProducesResponseType(200)]
        public IActionResult RenameDirectory([FromBody] RenameFileDto body)
        {
            // Directory management (create, delete and rename) is only allowed in $HOME (depending on platform).
            if (string.IsNullOrEmpty(body.Parent) || !_fileSystemService.ValidatePath(body.Parent))
            {
                // The parent, the current name and the new name are each validated separately, in
                // that order, and the first failure decides the message.
                return ValidationProblem($"Invalid path: '{body.Parent}'.");
            }

            if (string.IsNullOrEmpty(body.Name) || !_fileSystemService.ValidatePath(body.Name))
            {
                return ValidationProblem($"Invalid directory name: '{body.Name}'.");
            }

            if (string.IsNullOrEmpty(body.NewName) || !_fileSystemService.ValidatePath(body.NewName))
            {
                return ValidationProblem($"Invalid new directory name: '{body.NewName}'.");
            }

            try
            {
                // The parent and current name are joined before canonicalization, while NewName
                // reaches the service unchanged.
                var path = _fileSystemService.Canonicalize(Path.Combine(body.Parent, body.Name));
                var success = _fileSystemService.RenameDirectory(path, body.NewName);
                if (success)
                {
                    return Ok();
                }

                // A false result returns a Problem without logging, unlike the exception path.
                return Problem("Unable to rename directory");
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to rename directory.");
                return Problem("Unable to rename directory.");
            }
        }

        /// <summary>
        /// Get file (filesystem.FileElement) in the specified location. Content is returned base64-encoded.
        /// </summary>
        [HttpGet("file")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<string>> GetFileAsync([FromQuery] string path)
        {
            if (string.IsNullOrEmpty(path) || !_fileSystemService.ValidatePath(path))
            {
                return ValidationProblem($"Invalid path: '{path}'.");
            }

            try
            {
                path = _fileSystemService.Canonicalize(path);
                // The whole file is read into memory before encoding.
                var data = await _fileSystemService.ReadFileAsync(path).ConfigureAwait(false);
                // Base64 grows the payload by about a third: 3 bytes become 4 characters, and 10
                // bytes become 16 characters including padding.
                return Convert.ToBase64String(data);
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to read file.");
                return Problem("Unable to read file.");
            }
        }

        /// <summary>
        /// Create new file (filesystem.FileElement) with the specified params.
        /// </summary>
        [HttpPost("file")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<FileElementDto>> CreateFileAsync(CreateFileDto fileData)
        {
            // fileData has no binding attribute; under ApiController inference this complex type
            // is bound from the request body.
            if (string.IsNullOrEmpty(fileData.Path) || !_fileSystemService.ValidatePath(fileData.Path))
            {
                return ValidationProblem($"Invalid path: '{fileData.Path}'.");
            }

            if (string.IsNullOrEmpty(fileData.Name) || !_fileSystemService.ValidatePath(fileData.Name))
            {
                return ValidationProblem($"Invalid file name: '{fileData.Name}'.");
            }

            // Only null data is rejected, so an empty payload passes this check.
            if (fileData.Data is null)
            {
                return ValidationProblem($"Invalid data.");
            }

            try
            {
                // Path and name are joined first and then canonicalized as one path, unlike
                // CreateDirectory, which canonicalizes only the parent.
                var fullPath = _fileSystemService.Canonicalize(Path.Combine(fileData.Path, fileData.Name));
                await _fileSystemService.WriteFileAsync(fullPath, fileData.Data).ConfigureAwait(false);
                // File info is read back after the write to confirm the file exists before a DTO
                // is built from it.
                var fileInfo = _fileSystemService.GetFileInfo(fullPath);

                if (fileInfo is null || !fileInfo.Exists)
                {  
                    // The message uses the joined path as sent by the client, not the
                    // canonicalized one.
                    return Problem($"Unable to create file '{Path.Combine(fileData.Path, fileData.Name)}'.");
                }

                return Ok(_fileSystemService.ConvertToDto(fileInfo));
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to create file.");
                return Problem("Unable to create file.");
            }
        }

        /// <summary>
        /// Deletes a file at the specified location.
        /// </summary>
        [HttpDelete("file")]
        [ProducesResponseType(200)]
        public IActionResult DeleteFile([FromQuery] string path)
        {
            // Only emptiness is checked before the try; the real validation happens after
            // de-canonicalization.
            if (string.IsNullOrEmpty(path))
            {
                return ValidationProblem($"Invalid path: '{path}'.");
            }

            try
            {
                // Unlike the other actions, the path is de-canonicalized, and both validation and
                // deletion use that result rather than the path as sent.
                var deCanonicalizedPath = _fileSystemService.DeCanonicalize(path);
                if (string.IsNullOrEmpty(deCanonicalizedPath) || !_fileSystemService.ValidatePath(deCanonicalizedPath))
                {
                    // An empty or refused de-canonicalized path returns a validation problem from
                    // inside the try, echoing the path as the client sent it.
                    return ValidationProblem($"Invalid path: '{path}'.");
                }

                if (!_fileSystemService.DeleteFile(deCanonicalizedPath))
                {
                    // A false result from the service becomes an exception, so it is handled by
                    // the catch below.
                    throw new IOException($"file not found: '{deCanonicalizedPath}'");
                }

                return Ok();
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to delete file.");
                return Problem("Unable to delete file.");
            }
        }

        /// <summary>
        /// Renames a file with the specified location and new value.
        /// </summary>
        [HttpPut("file")]
        [ProducesResponseType(200)]
        public IActionResult RenameFile([FromBody] RenameFileDto body)
        {
            // Validation mirrors RenameDirectory: the parent, the current name and the new name
            // are each checked in turn.
            if (string.IsNullOrEmpty(body.Parent) || !_fileSystemService.ValidatePath(body.Parent))
            {
                return ValidationProblem($"Invalid path: '{body.Parent}'.");
            }

            if (string.IsNullOrEmpty(body.Name) || !_fileSystemService.ValidatePath(body.Name))
            {
                return ValidationProblem($"Invalid file name: '{body.Name}'.");
            }

            if (string.IsNullOrEmpty(body.NewName) || !_fileSystemService.ValidatePath(body.NewName))
            {
                return ValidationProblem($"Invalid new file name: '{body.NewName}'.");
            }

            try
            {
                // The current file's full path is built from parent and name, then canonicalized;
                // NewName is passed unchanged.
                var path = _fileSystemService.Canonicalize(Path.Combine(body.Parent, body.Name));
                var success = _fileSystemService.RenameFile(path, body.NewName);
                if (success)
                {
                    return Ok();
                }

                // A false result returns a Problem without logging.
                return Problem("Unable to rename file");
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to rename file.");
                return Problem("Unable to rename file.");
            }
        }

        /// <summary>
        /// Unmounts the usb at the specified location.
        /// </summary>
        [HttpPost("dir/action/eject")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> UnmountAsync([FromBody] MountPointDto body)
        {
            try
            {
                // No emptiness or ValidatePath check is made here; any failure from canonicalizing
                // or unmounting falls to the catch.
                var path = _fileSystemService.Canonicalize(body.Directory);
                await _fileSystemService.UnMountAsync(path).ConfigureAwait(false);
                return Ok();
            }
            catch (System.Exception e)
            {
                _logger.LogWarning(e, "Unable to unmount.");
                // The response text refers to the USB device, while the log entry describes the
                // failed unmount.
                return Problem("Unable to eject usb.");
            }
        }
    }
}
