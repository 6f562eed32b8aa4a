/*
 * Runs conversion jobs, at most MaxConcurrency at a time, and tells when one finished.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Watermarks;

namespace Pelritor.App.Services;

public sealed class JobQueue
{
    /// <summary>
    /// One slot per job allowed to run; a job that finds no free slot waits in RunAsync.
    /// </summary>
    private readonly SemaphoreSlim _slots;
    /// <summary>
    /// The number of jobs holding a slot. It is changed with Interlocked and read with Volatile so
    /// IsBusy can be checked from any thread.
    /// </summary>
    private int _running;

    public JobQueue(ConverterCatalog catalog, int maxConcurrency)
    {
        Catalog = catalog;
        MaxConcurrency = maxConcurrency;
        _slots = new SemaphoreSlim(maxConcurrency);
    }

    /// <summary>Where each job gets its scratch folder.</summary>
    public static string DefaultWorkRoot { get; } = Path.Combine(Path.GetTempPath(), "Pelritor", "work");

    public ConverterCatalog Catalog { get; }

    public int MaxConcurrency { get; }

    /// <summary>Whether a job is running.</summary>
    public bool IsBusy => Volatile.Read(ref _running) > 0;

    /// <summary>Raised after each job, finished or not.</summary>
    public event EventHandler? JobFinished;

    /// <summary>Runs <paramref name="job"/> once a slot is free; <paramref name="changed"/> hears of every row's progress.</summary>
    public async Task RunAsync(ConversionJob job, bool keepDates, Action<FileResult>? changed, CancellationToken cancellationToken)
    {
        try
        {
            await _slots.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled while waiting for a slot, so nothing ran. The job and every row are marked
            // Cancelled here, and JobFinished is still raised so listeners see the job end.
            job.State = JobState.Cancelled;
            foreach (var file in job.Files) file.State = FileState.Cancelled;
            JobFinished?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Counted only after the slot is taken, so IsBusy reflects running jobs, not waiting ones.
        Interlocked.Increment(ref _running);
        try
        {
            // A new executor per job means the set of claimed output paths is per job, while the
            // per-converter gates are static and shared by all jobs.
            var executor = new ConversionJobExecutor(Catalog.Planner(), DefaultWorkRoot, [new WatermarkPostProcessor()], keepDates, Catalog.Ordered);
            await executor.RunAsync(job, changed, cancellationToken);
        }
        finally
        {
            // Runs even if the executor throws, so the slot is returned and the count drops before
            // JobFinished is raised.
            Interlocked.Decrement(ref _running);
            _slots.Release();
            JobFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// Runs one conversion job: plans each file's route, runs its steps (intermediate results in the
/// job's work folder, the last one staged there too and moved to the place the output rule gives
/// once the post-processors ran), and sets each row's state.
/// </summary>
public sealed class ConversionJobExecutor(RoutePlanner planner, string workRoot, IReadOnlyList<IOutputPostProcessor> postProcessors, bool keepDates, IReadOnlyList<IConverter>? converters = null)
{
    /// <summary>How many jobs run side by side.</summary>
    public static int MaxConcurrency { get; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    // How many runs of each converter go at once, across all jobs (IConverter.MaxParallelism).
    private static readonly Dictionary<string, SemaphoreSlim> Gates = new();

    /// <summary>
    /// Targets already handed out in this job, compared with the platform's path comparer.
    /// RuleOutput checks and adds under a lock on this set, so files running in parallel get
    /// different targets.
    /// </summary>
    private readonly HashSet<string> _taken = new(Core.Platform.FileSystemPaths.Comparer);

    public async Task RunAsync(ConversionJob job, Action<FileResult>? changed, CancellationToken cancellationToken)
    {
        job.State = JobState.Running;
        var jobFolder = Path.Combine(workRoot, job.Id);
        var started = DateTime.Now;
        try
        {
            // Joining needs two or more files; a single file under a joining preset takes the
            // normal per-file route. Otherwise each file gets its own work folder named by its
            // index, and each file run gets the job's token.
            if (job.Files.Count > 1 && Joins(job.Preset))
                await JoinAsync(job, started, Path.Combine(jobFolder, "join"), changed, cancellationToken);
            else
                await Parallel.ForEachAsync(job.Files.Select((file, index) => (file, index)),
                    new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                    async (item, _) => await RunFileAsync(job, item.file, item.index, started, Path.Combine(jobFolder, item.index.ToString()), changed, cancellationToken));
        }
        finally
        {
            // The whole job folder, with every step's intermediates and any staged output left
            // behind, is removed even after a failure. A folder that was never created is ignored.
            try { Directory.Delete(jobFolder, true); } catch (DirectoryNotFoundException) { }
        }
        var files = job.Files;
        // Cancellation decides first. Failed needs every row failed and at least one row, so an
        // empty job counts as Completed. Three rows with one Failed give CompletedWithErrors, and
        // Skipped rows count as not failed.
        job.State = cancellationToken.IsCancellationRequested ? JobState.Cancelled
            : files.All(f => f.State == FileState.Failed) && files.Count > 0 ? JobState.Failed
            : files.Any(f => f.State == FileState.Failed) ? JobState.CompletedWithErrors
            : JobState.Completed;
    }

    /// <summary>
    /// Plans a route, then runs its steps in order, with each step's outputs becoming the next
    /// step's inputs. It then watermarks the staged results and moves them to their targets. Every
    /// outcome sets the row's state and ends with a changed call.
    /// </summary>
    private async Task RunFileAsync(ConversionJob job, FileResult file, int index, DateTime started, string workFolder, Action<FileResult>? changed, CancellationToken cancellationToken)
    {
        var preset = job.Preset;
        // A folder source is planned from the format name "folder".
        var from = file.IsFolder ? "folder" : FormatOf(file.SourcePath);
        // "*" keeps each file's own format.
        var to = preset.TargetFormat == "*" ? from : preset.TargetFormat;
        // The request is kept so a row that fails for lack of a route, or in a step, can show what
        // was asked (FailedRoute).
        var request = new RouteRequest(from, to, preset.SavesFramesOf(from), false, preset.ExtractsMotionOf(from),
            preset.MakesLivePhotoOf(from), preset.RecognizesTextOf(from), preset.TranslatesDocument(from),
            preset.EditsMetadata, preset.Upscale.Enabled && UpscaleTool.CanUpscale(from));
        Route? route;
        try
        {
            // An envelope (a signed .p7m) is read through as the format inside it, then converted from there.
            var inner = converters?.OfType<IEnvelopeOpener>().FirstOrDefault(o => o.Opens(from))?.InnerFormat(file.SourcePath, from);
            // When an envelope opener gives an inner format different from the file's own, the
            // route is planned through that inner format; otherwise it is planned straight from
            // the source format.
            route = inner is not null && inner != from
                ? planner.PlanThrough(from, inner, to, request.Frames, false, request.MotionPhoto, request.LivePhoto, request.Ocr,
                    preset.CaptionsVideo(from), request.Translate)
                : planner.Plan(from, to, request.Frames, false, request.MotionPhoto, request.LivePhoto, request.Ocr,
                    preset.CaptionsVideo(from), request.Translate, request.Metadata, request.Upscale);
        }
        catch (Exception ex) when (ex is ConversionRefusedException or IOException)
        {
            // A refusal or an I/O error while planning fails this row only; the other files of the
            // job go on.
            file.State = FileState.Failed;
            file.ErrorKey = ex is ConversionRefusedException refused ? refused.ErrorKey : "ConversionFailed";
            file.ErrorDetail = ex is ConversionRefusedException r ? r.Detail : ex.Message;
            changed?.Invoke(file);
            return;
        }
        // The planner found no route for this request.
        if (route is null)
        {
            file.State = FileState.Failed;
            file.ErrorKey = "NoRoute";
            file.FailedRoute = request;
            changed?.Invoke(file);
            return;
        }
        // The picture is edited once, by the route's first step that transforms it.
        var editAt = route.FirstTransformStep();
        // Steps other than the one at editAt get a copy with the picture edits removed, so the
        // picture is not resized or rotated twice. If no step transforms the picture, or the
        // preset has no picture edits, every step gets the preset unchanged.
        var unedited = editAt < 0 || !(preset.Image.EditsPicture || preset.Image.ReworksPixels) ? preset : WithoutEdits(preset);

        file.State = FileState.Running;
        changed?.Invoke(file);
        // index + 1 makes the file's number in the output name start at 1.
        var tokens = new OutputPathResolver.Tokens(file.SourcePath, job.PresetDisplayName, index + 1, started, file.IsFolder);
        // Only the last step writes through this allocator, staging into "out" under the file's
        // work folder.
        var final = new RuleOutput(this, preset.Output, tokens, Path.Combine(workFolder, "out"));
        try
        {
            var inputs = new List<string> { file.SourcePath };
            for (var s = 0; s < route.Steps.Count; s++)
            {
                var routeStep = route.Steps[s];
                var last = s == route.Steps.Count - 1;
                var stepFolder = Path.Combine(workFolder, s.ToString());
                Directory.CreateDirectory(stepFolder);
                var outputs = new List<string>();
                foreach (var input in inputs)
                {
                    // Intermediate outputs are named after their input inside the step folder.
                    // Only the last step's outputs go through the rule and are moved out
                    // afterwards.
                    IOutputAllocator allocator = last ? final : new FolderOutput(stepFolder, Path.GetFileNameWithoutExtension(input));
                    var step = new ConversionStep(input, routeStep.From, routeStep.To, s == editAt ? preset : unedited, allocator, stepFolder,
                        routeStep.FrameSequence, MotionPhoto: routeStep.MotionPhoto, LivePhoto: routeStep.LivePhoto,
                        MissingFonts: fonts => file.MissingFonts = fonts,
                        OriginalSourcePath: input == file.SourcePath ? null : file.SourcePath,
                        Caption: routeStep.Caption, Translate: routeStep.Translate);
                    // Overall progress for step s at fraction p is (s + p) / step count; step 1 of
                    // 4 at half done gives (1 + 0.5) / 4 = 0.375.
                    var progress = new Progress<double>(p =>
                    {
                        file.Progress = (s + p) / route.Steps.Count;
                        changed?.Invoke(file);
                    });
                    // One input may produce several outputs, and all of them become inputs to the
                    // next step.
                    outputs.AddRange(await RunStepAsync(routeStep.Converter, step, progress, cancellationToken));
                }
                inputs = outputs;
            }

            // If the token was cancelled while the last step finished, the row ends as Cancelled
            // before anything is watermarked or moved.
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var staged in inputs)
            {
                // Every post-processor runs on the staged file before it is moved, and only when
                // the preset has a watermark.
                if (preset.Watermark is { } watermark)
                    foreach (var post in postProcessors)
                        await post.ProcessAsync(staged, to, watermark, cancellationToken);
                var target = final.TargetOf(staged);
                Move(staged, target);
                // Either the flag given to the executor or the preset's own output rule copies the
                // source's last write time onto the target.
                if (keepDates || preset.Output.KeepDates)
                    File.SetLastWriteTime(target, File.GetLastWriteTime(file.SourcePath));
                file.Outputs.Add(target);
            }
            file.Saved = file.Outputs.Count > 0;
            // A row with no output is Skipped only if the rule gave no target for at least one
            // request; no outputs and no refusals still count as Done.
            file.State = file.Saved || final.Skipped == 0 ? FileState.Done : FileState.Skipped;
            file.ErrorKey = "Success";
            file.Progress = 1;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this job's token lands here; an OperationCanceledException from
            // elsewhere fails the row below.
            file.State = FileState.Cancelled;
            file.ErrorKey = "Stopped";
        }
        catch (Exception ex)
        {
            file.State = FileState.Failed;
            file.ErrorKey = ex is ConversionRefusedException refused ? refused.ErrorKey : "ConversionFailed";
            file.ErrorDetail = ex is ConversionRefusedException r ? r.Detail : ex.Message;
            file.FailedRoute = request;
        }
        // Reached after success, failure and cancellation alike; the two early returns above make
        // their own call.
        changed?.Invoke(file);
    }

    // The format id of a file (.jpeg is "jpg"); an unknown one goes by its extension.
    private static string FormatOf(string path) =>
        Core.Formats.FormatRegistry.Detect(path)?.Id ?? Core.Formats.FormatRegistry.ExtensionOf(path);

    // A staged file, or a staged folder (an unpacked archive, a video's frames), to its place.
    private static void Move(string staged, string target)
    {
        if (Directory.Exists(staged))
        {
            ArchiveFiles.MoveFolder(staged, target);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // overwrite: true replaces any file already at the target, after its folder has been
        // created.
        File.Move(staged, target, true);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so merging into one PDF counts only when the target format
    /// is "pdf".
    /// </summary>
    private static bool Joins(Preset preset) =>
        preset.JoinsImages || preset.JoinsIntoOneMedia || preset.TargetFormat == "pdf" && preset.Pdf.MergeIntoSingle;

    /// <summary>Joins all the job's files, in their order, into one output (pictures, a PDF or a video),
    /// kept on the first row.</summary>
    private async Task JoinAsync(ConversionJob job, DateTime started, string workFolder, Action<FileResult>? changed, CancellationToken cancellationToken)
    {
        var preset = job.Preset;
        var first = job.Files[0];
        var to = preset.TargetFormat == "*" ? FormatOf(first.SourcePath) : preset.TargetFormat;
        // Names come from the first file's tokens, numbered 1.
        var final = new RuleOutput(this, preset.Output, new OutputPathResolver.Tokens(first.SourcePath, job.PresetDisplayName, 1, started), Path.Combine(workFolder, "out"));
        // The rows share one output, so a single progress value drives all of them.
        var progress = new Progress<double>(p =>
        {
            foreach (var file in job.Files) { file.Progress = p; changed?.Invoke(file); }
        });
        foreach (var file in job.Files) { file.State = FileState.Running; changed?.Invoke(file); }
        try
        {
            Directory.CreateDirectory(workFolder);
            var inputs = job.Files.Select(f => f.SourcePath).ToList();
            // Only one output is allocated. If the rule gives no target, no joiner runs and every
            // row becomes Skipped.
            var staged = final.Allocate(to);
            if (staged is not null)
            {
                var all = converters ?? [];
                // The image joiner must write the target format and read every input's format. A
                // missing joiner throws NoRoute, which fails every row.
                if (preset.JoinsImages)
                    await (all.OfType<IImageJoiner>().FirstOrDefault(j => j.CanWrite(to) && inputs.All(i => j.CanRead(FormatOf(i))))
                        ?? throw new ConversionRefusedException("NoRoute", to))
                        .JoinAsync([.. inputs.Select(i => (Path.GetFileName(i), i))], staged, to, preset.Image, progress, cancellationToken);
                else if (preset.JoinsIntoOneMedia)
                    await (all.OfType<IMediaJoiner>().FirstOrDefault() ?? throw new ConversionRefusedException("NoRoute", to))
                        .JoinAsync(inputs, staged, to, preset, workFolder, progress, cancellationToken);
                else
                    await (all.OfType<IFileCombiner>().FirstOrDefault(c => c.CanCombineInto(to)) ?? throw new ConversionRefusedException("NoRoute", to))
                        .CombineAsync(inputs, staged, to, preset, workFolder, progress, cancellationToken);
                var target = final.TargetOf(staged);
                Move(staged, target);
                first.Outputs.Add(target);
            }
            // Every row is reported Done, though only the first row holds the output path.
            foreach (var file in job.Files)
            {
                file.Saved = staged is not null;
                file.State = staged is not null ? FileState.Done : FileState.Skipped;
                file.ErrorKey = "Success";
                file.Progress = 1;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any exception other than this job's own cancellation fails every row with the same
            // error.
            foreach (var file in job.Files)
            {
                file.State = FileState.Failed;
                file.ErrorKey = ex is ConversionRefusedException refused ? refused.ErrorKey : "ConversionFailed";
                file.ErrorDetail = ex is ConversionRefusedException r ? r.Detail : ex.Message;
            }
        }
        catch (OperationCanceledException)
        {
            foreach (var file in job.Files) { file.State = FileState.Cancelled; file.ErrorKey = "Stopped"; }
        }
        foreach (var file in job.Files) changed?.Invoke(file);
    }

    /// <summary>The preset with the picture left as it is, for the steps other than the one that edits it.</summary>
    private static Preset WithoutEdits(Preset preset)
    {
        // Works on a clone so the job's preset keeps its edits for the one step that applies them.
        var plain = preset.Clone();
        var image = plain.Image;
        (image.Resize, image.CustomSize, image.MinShortEdge) = (ResizeMode.Original, null, null);
        (image.Rotation, image.Flip) = (ImageRotation.None, ImageFlip.None);
        image.Grayscale = image.TrimTransparent = image.RemoveBackground = false;
        (image.HiddenAreas, image.Annotations, image.Backdrop) = (null, null, null);
        return plain;
    }

    private static async Task<IReadOnlyList<string>> RunStepAsync(IConverter converter, ConversionStep step, IProgress<double> progress, CancellationToken cancellationToken)
    {
        SemaphoreSlim gate;
        // The lock only covers finding or creating the gate, so a busy converter doesn't block
        // others. The first creation fixes the gate's size for that converter Id for the rest of
        // the process, and a MaxParallelism of 0 or less still gives one slot.
        lock (Gates)
        {
            if (!Gates.TryGetValue(converter.Id, out gate!))
                Gates[converter.Id] = gate = new SemaphoreSlim(Math.Max(1, converter.MaxParallelism));
        }
        // The wait honours cancellation, and Release runs only after a successful wait.
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await converter.ConvertAsync(step, progress, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Paths in the work folder between two steps.</summary>
    internal sealed class FolderOutput(string folder, string name) : IOutputAllocator
    {
        private int _count;

        public string? Allocate(string extension, string? suffix = null)
        {
            // The first allocation gets no counter; later ones get "-2", "-3" and so on. With name
            // "scan", ".png" gives "scan.png", then "scan-2.png". One counter serves every suffix,
            // so a second call with suffix "_a" gives "scan_a-2.png".
            var n = Interlocked.Increment(ref _count);
            return Path.Combine(folder, $"{name}{suffix}{(n > 1 ? "-" + n : "")}.{extension.TrimStart('.')}");
        }
    }

    /// <summary>
    /// The last step's outputs: the place is worked out by the output rule and kept, while the
    /// converter writes to a staged path in the work folder.
    /// </summary>
    private sealed class RuleOutput(ConversionJobExecutor owner, OutputRule rule, OutputPathResolver.Tokens tokens, string stage) : IOutputAllocator
    {
        /// <summary>
        /// Staged path to the final target it will be moved to.
        /// </summary>
        private readonly Dictionary<string, string> _targets = new();

        /// <summary>
        /// The number of Allocate calls for which the rule gave no target.
        /// </summary>
        public int Skipped { get; private set; }

        public string? Allocate(string extension, string? suffix = null)
        {
            // A suffix is added by giving the tokens a source with that name, so the rule's name
            // carries the suffix.
            var named = suffix is null ? tokens : tokens with { Source = Path.Combine(Path.GetDirectoryName(tokens.Source)!, tokens.Name + suffix + "." + tokens.Extension) };
            string? target;
            lock (owner._taken)
            {
                // Both paths already claimed and files already on disk count as taken. Checking
                // and claiming happen under one lock so parallel files can't both get the same
                // target.
                target = OutputPathResolver.Resolve(rule, named, extension, p => owner._taken.Contains(p) || File.Exists(p));
                if (target is null)
                {
                    Skipped++;
                    return null;
                }
                owner._taken.Add(target);
            }
            Directory.CreateDirectory(stage);
            // The running count keeps staged names distinct when two targets share a file name,
            // e.g. "0-photo.jpg" and "1-photo.jpg".
            var staged = Path.Combine(stage, $"{_targets.Count}-{Path.GetFileName(target)}");
            _targets[staged] = target;
            return staged;
        }

        // A companion the converter made beside an allocated path (a shapefile's .dbf, a live photo's
        // .mov: the same name, another extension) goes beside that path's target.
        public string TargetOf(string staged) => _targets.TryGetValue(staged, out var target) ? target
            : Path.ChangeExtension(_targets.Single(t => Path.ChangeExtension(t.Key, Path.GetExtension(staged)) == staged).Value, Path.GetExtension(staged));
    }
}
