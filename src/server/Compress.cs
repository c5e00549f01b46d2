/*
 * Compresses one image with the engine named by its Library value and returns a readable log line
 * instead of throwing. StartCompress first lets the image choose its library when auto mode is on,
 * then computes the output path from the program config. It then dispatches to one of five private
 * helpers by matching the library name. The MozJPEG helper recompresses in memory from the file's
 * bytes; the other four run an external executable, drain its stdout and stderr, wait for it to
 * exit and treat exit code zero as success. Each helper records its outcome on the shared Image:
 * Completed or Failed in Status, and the output path in ConvertedPath on success.
 */
using OBMENO.model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace OBMENO.server
{
    /// <summary>
    /// Holds no fields and only static methods, so any state that calls share lives in the Image
    /// and config objects passed in.
    /// </summary>
    class Compress
    {
        /// <summary>
        /// 开始压缩图片
        /// </summary>
        /// <param name="config">程序配置</param>
        /// <param name="img">图片信息</param>
        /// <param name="libraryConfig">库信息</param>
        /// <returns>日志</returns>
        public static async Task<string> StartCompress(Config config, Image img, LibraryConfig libraryConfig)
        {
            // This catch turns a failure in library selection or save-path building into a
            // returned message, and it leaves img.Status as it was, unlike the helpers' catches.
            try
            {
                string origPath = img.OriginalPath;
                string CheckExt = config.CheckExt;

                #region 自动选库
                // This call comes before GetSavePath and the name comparisons, so anything it sets
                // on img is visible to both.
                if (libraryConfig.AutoMode)
                {
                    img.GetAutoModeLibrary(libraryConfig);
                }
                #endregion

                string outFile = config.GetSavePath(img);

                // Each test is an ordinal string comparison against an engine's Name, checked in
                // the order MozJPEG, Guetzli, Oxipng, PngQuant, Gifsicle; the first match wins.
                if (img.Library == libraryConfig.JpgLibraryConfig.MozJPEG.Name)
                {
                    return await MozJpegAsync(img, outFile, libraryConfig);
                }
                else if (img.Library == libraryConfig.JpgLibraryConfig.Guetzli.Name)
                {
                    return await GuetzliAsync(img, outFile, libraryConfig);
                }
                else if (img.Library == libraryConfig.PngLibraryConfig.Oxipng.Name)
                {
                    return await OxipngAsync(img, outFile, libraryConfig);
                }
                else if (img.Library == libraryConfig.PngLibraryConfig.PngQuant.Name)
                {
                    return await PngQuantAsync(img, outFile, libraryConfig);
                }
                else if (img.Library == libraryConfig.GifLibraryConfig.Gifsicle.Name)
                {
                    return await GifSicleAsync(img, outFile, libraryConfig);
                }
                else
                {
                    // When no engine name matches, nothing is written and Status is not touched;
                    // the message still reports the computed output path.
                    return "未进行压缩 : " + outFile;
                }
            }
            catch (Exception ex)
            {
                return "意外退出 : " + ex.Message;
            }
        }

        /// <summary>
        /// 调用 MozJpeg 的异步方法
        /// </summary>
        private static async Task<string> MozJpegAsync(Image img, string outFile, LibraryConfig libraryConfig)
        {
            try
            {
                // 读取原始文件
                byte[] inputBytes = await File.ReadAllBytesAsync(img.OriginalPath);

                // Every helper picks its quality the same way: in auto mode the shared AutoQuality
                // goes to that engine's GetQuality overload, otherwise the parameterless overload
                // is used.
                int quality = 0;
                if (libraryConfig.AutoMode)
                {
                    quality = libraryConfig.JpgLibraryConfig.MozJPEG.GetQuality(libraryConfig.AutoQuality);
                }
                else
                {
                    quality = libraryConfig.JpgLibraryConfig.MozJPEG.GetQuality();
                }

                // 调用压缩方法
                byte[] resultBytes = MozJpegSharp.MozJpeg.Recompress(
                    inputBytes,
                    quality,
                    MozJpegSharp.TJSubsamplingOption.Chrominance420,
                    MozJpegSharp.TJFlags.None
                );

                // 异步写入输出文件
                await File.WriteAllBytesAsync(outFile, resultBytes);
                // Status and ConvertedPath change only after the write succeeds; an exception from
                // the read, the recompression or the write lands in the catch, which sets Failed
                // and leaves ConvertedPath unchanged.
                img.Status = ProcessingStatus.Completed;
                img.ConvertedPath = outFile;
                return "压缩成功 : " + outFile;
            }
            catch (Exception ex)
            {
                img.Status = ProcessingStatus.Failed;
                return "压缩失败 : " + ex.Message;
            }
        }

        /// <summary>
        /// 调用 Guetzli 的异步方法
        /// </summary>
        private static async Task<string> GuetzliAsync(Image img, string outFile, LibraryConfig libraryConfig)
        {
            // Declared before the try so the finally block can dispose it even when Start throws;
            // it stays null if construction is never reached.
            Process? process = null;
            try
            {
                int quality = 0;
                if (libraryConfig.AutoMode)
                {
                    quality = libraryConfig.JpgLibraryConfig.Guetzli.GetQuality(libraryConfig.AutoQuality);
                }
                else
                {
                    quality = libraryConfig.JpgLibraryConfig.Guetzli.GetQuality();
                }

                // 构建命令行参数
                string arguments = $"--quality {quality} \"{img.OriginalPath}\" \"{outFile}\"";

                // 配置进程启动信息
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = libraryConfig.JpgLibraryConfig.Guetzli.GuetzliPath,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8
                };

                // 启动进程并异步等待
                process = new Process { StartInfo = startInfo };
                // If GuetzliPath cannot be launched, Start throws, and the catch below marks the
                // image Failed.
                process.Start();

                // 异步读取输出和错误信息
                var outputTask = process.StandardOutput.ReadToEndAsync();
                // Both pipes are read before waiting for exit, because a child that fills a
                // redirected pipe's buffer blocks until someone reads it, and waiting first could
                // then never finish.
                var errorTask = process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync();

                // 获取输出内容
                string output = await outputTask;
                string error = await errorTask;

                // 判断执行结果
                if (process.ExitCode == 0)
                {
                    img.ConvertedPath = outFile;
                    img.Status = ProcessingStatus.Completed;
                    return "Guetzli压缩成功 : " + outFile;
                }
                else
                {
                    img.Status = ProcessingStatus.Failed;
                    // The failure message carries the exit code and the stderr text only.
                    return $"Guetzli压缩失败（退出代码：{process.ExitCode}）: {error}";
                }
            }
            catch (Exception ex)
            {
                img.Status = ProcessingStatus.Failed;
                return "Guetzli压缩异常: " + ex.Message;
            }
            finally
            {
                process?.Dispose(); // 确保释放进程资源
            }
        }

        /// <summary>
        /// 调用 OxiPng 的异步方法
        /// </summary>
        private static async Task<string> OxipngAsync(Image img, string outFile, LibraryConfig libraryConfig)
        {
            // Options are gathered as strings and joined with single spaces, so an entry such as
            // "-o max" becomes two command-line tokens. Example: StripAll and Alpha on, Max off,
            // quality 3 and outFile C:\out\a.png give --strip all --alpha -o 3 --out
            // "C:\out\a.png" followed by the quoted original path.
            List<string> args = new List<string>();

            if (libraryConfig.PngLibraryConfig.Oxipng.StripAll)
                args.Add($"--strip all");

            if (libraryConfig.PngLibraryConfig.Oxipng.Alpha)
                args.Add($"--alpha");

            // Max replaces the quality setting entirely: GetQuality is not called, and the fixed
            // "-o max -Z --fast" options are used instead.
            if (libraryConfig.PngLibraryConfig.Oxipng.Max)
            {
                args.Add("-o max");
                args.Add($"-Z");
                args.Add($"--fast");
            }
            else
            {
                int quality = 0;
                if (libraryConfig.AutoMode)
                {
                    quality = libraryConfig.PngLibraryConfig.Oxipng.GetQuality(libraryConfig.AutoQuality);
                }
                else
                {
                    quality = libraryConfig.PngLibraryConfig.Oxipng.GetQuality();
                }

                args.Add($"-o {quality}");
            }

            // ✅ 检查目录，确保存在
            if (!string.IsNullOrEmpty(outFile))
            {
                // A bare file name gives an empty directory part, and then nothing is created.
                string? dir = Path.GetDirectoryName(outFile);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The --out option is added only when outFile is non-empty; otherwise no output
                // path is passed to the tool.
                args.Add($"--out \"{outFile}\"");
            }

            // 原始文件路径要加引号，防止空格问题
            args.Add($"\"{img.OriginalPath}\"");

            Process process = new Process();
            process.StartInfo.FileName = libraryConfig.PngLibraryConfig.Oxipng.GetFullOxipngPath();
            process.StartInfo.Arguments = string.Join(" ", args);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;

            // A failed Start or an I/O error is caught below and marks the image Failed, as in
            // the other engines.
            try
            {
                process.Start();
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync();

                string output = await outputTask;
                string error = await errorTask;

                if (process.ExitCode == 0)
                {
                    img.ConvertedPath = outFile;
                    img.Status = ProcessingStatus.Completed;
                    // Unlike the other engines, the success text includes the original path and
                    // the tool's stdout on a new line.
                    return "压缩成功：" + img.OriginalPath + Environment.NewLine + output;
                }
                else
                {
                    img.Status = ProcessingStatus.Failed;
                    return $"压缩失败 (ExitCode: {process.ExitCode})：{error}";
                }
            }
            catch (Exception ex)
            {
                img.Status = ProcessingStatus.Failed;
                return "压缩异常 : " + ex.Message;
            }
            finally
            {
                process?.Dispose();
            }
        }

        /// <summary>
        /// 调用 PngQuant 的异步方法
        /// </summary>
        private static async Task<string> PngQuantAsync(Image img, string outFile, LibraryConfig libraryConfig)
        {
            try
            {
                // 确保目标路径有效
                string? dir = Path.GetDirectoryName(outFile);
                // The directory is created inside the try, so a CreateDirectory failure is
                // reported through the catch with Status Failed.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // 将质量值映射到速度参数
                // 速度参数：1-11 （1=最慢最高质量，11=最快最低质量）
                int quality = 0;
                if (libraryConfig.AutoMode)
                {
                    quality = libraryConfig.PngLibraryConfig.PngQuant.GetQuality(libraryConfig.AutoQuality);
                }
                else
                {
                    quality = libraryConfig.PngLibraryConfig.PngQuant.GetQuality();
                }

                // The GetQuality value is passed unchanged as --speed; --force lets pngquant
                // overwrite an outFile that already exists.
                var startInfo = new ProcessStartInfo
                {
                    FileName = libraryConfig.PngLibraryConfig.PngQuant.GetFullPngQuantPath(), // pngquant 可执行路径
                    Arguments = $"-o \"{outFile}\" --speed {quality} --force \"{img.OriginalPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Process.Start returns null when no new process is started; that case is reported
                // without throwing. The using declaration disposes the process on every exit from
                // this method, including the early return.
                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    img.Status = ProcessingStatus.Failed;
                    return "无法启动 pngquant 进程";
                }

                // 异步读取输出和错误信息
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync();

                string output = await outputTask;
                string error = await errorTask;

                if (process.ExitCode == 0)
                {
                    img.ConvertedPath = outFile;
                    img.Status = ProcessingStatus.Completed;
                    return "压缩成功：" + output;
                }
                else
                {
                    img.Status = ProcessingStatus.Failed;
                    return $"压缩失败（退出码：{process.ExitCode}）：{error}";
                }
            }
            catch (Exception ex)
            {
                img.Status = ProcessingStatus.Failed;
                // This is the only engine that also writes its failure to the console as well as
                // returning it.
                Console.WriteLine("调用 pngquant 失败：" + ex.Message);
                return "调用 pngquant 失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 调用 GifSicle 的异步方法
        /// </summary>
        private static async Task<string> GifSicleAsync(Image img, string outFile, LibraryConfig libraryConfig)
        {
            try
            {
                // 确保输出目录存在
                string? dir = Path.GetDirectoryName(outFile);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // 质量映射：GifSicle 的优化级别
                int quality = 0;
                if (libraryConfig.AutoMode)
                {
                    quality = libraryConfig.GifLibraryConfig.Gifsicle.GetQuality(libraryConfig.AutoQuality);
                }
                else
                {
                    quality = libraryConfig.GifLibraryConfig.Gifsicle.GetQuality();
                }

                // 拼接参数：优化等级与有损压缩级别
                string arguments = $"--optimize=\"{quality}\" --lossy=20 \"{img.OriginalPath}\" -o \"{outFile}\"";

                // With quality 3 the command line is --optimize="3" --lossy=20 "<original>" -o
                // "<outFile>"; the lossy level is always 20 and does not depend on any setting.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = libraryConfig.GifLibraryConfig.Gifsicle.GetFullGifsiclePath(),
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8
                };

                using var process = new Process { StartInfo = startInfo };
                // Start throws when the executable cannot be launched, and the catch below reports
                // it.
                process.Start();

                if (process == null)
                {
                    img.Status = ProcessingStatus.Failed;
                    return "无法启动 Gifsicle 进程";
                }

                // 异步读取输出和错误信息
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync();

                string output = await outputTask;
                string error = await errorTask;

                if (process.ExitCode == 0)
                {
                    img.ConvertedPath = outFile;
                    img.Status = ProcessingStatus.Completed;
                    // On success the stderr text itself becomes the log line, and it may be empty.
                    return error;
                }
                else
                {
                    img.Status = ProcessingStatus.Failed;
                    return $"压缩失败（退出码：{process.ExitCode}）：{error}";
                }
            }
            catch (Exception ex)
            {
                // Exceptions here, including a failed directory creation or launch, set Failed and
                // return the message without writing to the console.
                img.Status = ProcessingStatus.Failed;
                return "执行异常：" + ex.Message;
            }
        }
    }
}
