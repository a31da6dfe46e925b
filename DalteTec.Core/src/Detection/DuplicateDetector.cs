/*
 * Finds likely duplicates within one list of records, or matches between two lists, by scoring
 * normalized field text. Each public entry point first turns caller records into ProcessedRecord
 * instances through the shared TextPreprocessor. It then optionally attaches per-field trigrams
 * and phonetic codes, scores record pairs with CompareRecords, and keeps those at or above the
 * configured threshold in a MatchResultSet. DetectDuplicates chooses between an all-pairs scan and
 * a trigram inverted index that narrows the candidates, while CrossMatch scores every source
 * against every target. Each stage has a sequential and a parallel branch, and all of them report
 * progress and check the options' cancellation token.
 */
using DalteTec.Core.Matching;
using DalteTec.Core.Preprocessing;
using System.Collections.Concurrent;

namespace DalteTec.Core.Detection;

public sealed class DuplicateDetector
{
    /// <summary>
    /// Read by every stage and never reassigned after construction, so one detector applies one
    /// configuration to all of its calls.
    /// </summary>
    private readonly DetectionOptions _options;
    private readonly TextPreprocessor _preprocessor;

    public DuplicateDetector() : this(DetectionOptions.Default)
    {
    }

    public DuplicateDetector(DetectionOptions options)
    {
        // A null options argument throws here at construction rather than failing later inside a
        // detection call.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // A null WordLists falls back to a new WordLists, and Compile runs before the lists reach
        // the preprocessor, so no Process call sees them uncompiled.
        var wordLists = options.WordLists ?? new WordLists();
        wordLists.Compile();
        _preprocessor = new TextPreprocessor(wordLists);
    }

    public MatchResultSet DetectDuplicates<T>(
        IReadOnlyList<T> records,
        Func<T, string> idSelector,
        Func<T, IReadOnlyDictionary<string, string>> fieldSelector)
    {
        // Timing starts before preprocessing, so ProcessingTimeMs covers every phase, including
        // the early return below.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var resultSet = new MatchResultSet { TotalRecordsAnalyzed = records.Count };

        // With zero or one record there is no pair to score, but the result still carries the
        // record count and the elapsed time.
        if (records.Count < 2)
        {
            stopwatch.Stop();
            resultSet.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
            return resultSet;
        }

        // Both comparison strategies and trigram generation read the ProcessedFields produced
        // here, so this step must come first.
        var processedRecords = PreprocessRecords(records, idSelector, fieldSelector);

        // Generate trigrams if pre-computation is enabled
        if (_options.PrecomputeTrigrams)
        {
            // Fills FieldTrigrams and PhoneticCodes; when this step is skipped, CompareRecords
            // takes its slower fallback for every field.
            GenerateTrigramsForRecords(processedRecords);
        }

        // Choose comparison strategy: indexed for large datasets, full for small ones
        if (_options.BuildTrigramIndex && processedRecords.Count >= _options.TrigramIndexThreshold)
        {
            // The indexed path scores only pairs whose combined text shares at least one signature
            // trigram, so pairs with none in common are never scored. For example, with a
            // TrigramIndexThreshold of 500, a list of 499 records takes the all-pairs path
            // instead.
            CompareRecordsForDuplicatesIndexed(processedRecords, resultSet);
        }
        else
        {
            // Scores all n(n-1)/2 pairs; for 5 records that is 10 calls to CompareRecords.
            CompareRecordsForDuplicates(processedRecords, resultSet);
        }

        stopwatch.Stop();
        resultSet.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
        return resultSet;
    }

    /// <summary>
    /// Compares records from source against all records in target, finding matches above threshold.
    /// </summary>
    public MatchResultSet CrossMatch<T1, T2>(
        IReadOnlyList<T1> sourceRecords,
        IReadOnlyList<T2> targetRecords,
        Func<T1, string> sourceIdSelector,
        Func<T1, IReadOnlyDictionary<string, string>> sourceFieldSelector,
        Func<T2, string> targetIdSelector,
        Func<T2, IReadOnlyDictionary<string, string>> targetFieldSelector)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Counts both lists together, so 3 source records and 4 target records give 7.
        var resultSet = new MatchResultSet { TotalRecordsAnalyzed = sourceRecords.Count + targetRecords.Count };

        // Both sides are preprocessed with their own selectors but the same column options, so a
        // field name is handled alike on each side.
        var sourceProcessed = PreprocessRecords(sourceRecords, sourceIdSelector, sourceFieldSelector);
        var targetProcessed = PreprocessRecords(targetRecords, targetIdSelector, targetFieldSelector);

        // Generate trigrams for cross-matching
        if (_options.PrecomputeTrigrams)
        {
            // Both lists need trigrams, because CompareRecords uses the precomputed path only when
            // both records hold trigrams for the field.
            GenerateTrigramsForRecords(sourceProcessed);
            GenerateTrigramsForRecords(targetProcessed);
        }

        // Always use full comparison for cross-match (indexed would be more complex)
        CrossCompareRecords(sourceProcessed, targetProcessed, resultSet);

        stopwatch.Stop();
        resultSet.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
        return resultSet;
    }

    public double CalculateSimilarity(string value1, string value2)
    {
        // Uses DefaultColumnOptions because loose strings have no column name to look options up
        // by.
        var options = _options.DefaultColumnOptions;
        var usePhonetic = options.UsePhoneticSearch;

        // Create a copy with phonetic search disabled to get raw text preprocessing
        if (usePhonetic)
        {
            // The flag is cleared on the clone instead of on the shared DefaultColumnOptions. The
            // original flag value is still passed below, so CalculateFieldSimilarity can add the
            // phonetic bonus.
            options = options.Clone();
            options.UsePhoneticSearch = false;
        }

        var processed1 = _preprocessor.Process(value1, options);
        var processed2 = _preprocessor.Process(value2, options);

        return CalculateFieldSimilarity(processed1, processed2, usePhonetic);
    }

    private List<ProcessedRecord> PreprocessRecords<T>(
        IReadOnlyList<T> records,
        Func<T, string> idSelector,
        Func<T, IReadOnlyDictionary<string, string>> fieldSelector)
    {
        // The array is indexed by input position, so parallel iterations write to distinct slots
        // and the output keeps the caller's record order.
        var processedRecords = new ProcessedRecord[records.Count];

        // Runs in parallel only when parallelism is enabled and the record count reaches
        // ParallelThreshold; smaller inputs use the loop below on the calling thread.
        if (_options.EnableParallelProcessing && records.Count >= _options.ParallelThreshold)
        {
            var parallelOptions = CreateParallelOptions();

            Parallel.For(0, records.Count, parallelOptions, i =>
            {
                // Checked once per record, so cancellation stops preprocessing between records;
                // the exception propagates out of the public method and no result set is returned.
                _options.CancellationToken.ThrowIfCancellationRequested();

                var record = records[i];
                var id = idSelector(record);
                var originalFields = fieldSelector(record);
                var processedFields = PreprocessFields(originalFields);

                processedRecords[i] = new ProcessedRecord(id, processedFields);

                // Reports the position i + 1 as the processed count; parallel iterations finish
                // out of order, so the reported counts need not rise steadily.
                ReportProgress(DetectionPhase.Preprocessing, i + 1, records.Count, 0);
            });
        }
        else
        {
            for (int i = 0; i < records.Count; i++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                var record = records[i];
                var id = idSelector(record);
                var originalFields = fieldSelector(record);
                var processedFields = PreprocessFields(originalFields);

                processedRecords[i] = new ProcessedRecord(id, processedFields);

                ReportProgress(DetectionPhase.Preprocessing, i + 1, records.Count, 0);
            }
        }

        // Copies the array into the list type that the later stages take.
        return processedRecords.ToList();
    }

    /// <summary>
    /// Generates trigrams and phonetic codes for all records.
    /// </summary>
    private void GenerateTrigramsForRecords(List<ProcessedRecord> records)
    {
        if (_options.EnableParallelProcessing && records.Count >= _options.ParallelThreshold)
        {
            var parallelOptions = CreateParallelOptions();

            Parallel.ForEach(records, parallelOptions, record =>
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                // Each parallel iteration owns one record, so that record's FieldTrigrams and
                // PhoneticCodes are written by one thread only; this branch creates an encoder per
                // record, while the sequential branch reuses one.
                var phoneticEncoder = new Metaphone3Encoder();

                foreach (var (fieldName, value) in record.ProcessedFields)
                {
                    // Trigrams are keyed by field name, so CompareRecords can fetch the matching
                    // field from both records.
                    var trigrams = TrigramGenerator.GenerateWithDuplicates(value, TrigramGenerator.DefaultNgramSize);
                    record.FieldTrigrams[fieldName] = trigrams;

                    // Generate phonetic code if needed
                    if (_options.GetColumnOptions(fieldName).UsePhoneticSearch || _options.UsePhoneticMatching)
                    {
                        // A code is stored when either the column's phonetic option or the global
                        // UsePhoneticMatching is on, which is the same condition CompareRecords
                        // tests before applying its bonus; every Encode call in this class passes
                        // 8.
                        record.PhoneticCodes[fieldName] = phoneticEncoder.Encode(value, 8);
                    }
                }
            });
        }
        else
        {
            var phoneticEncoder = new Metaphone3Encoder();

            foreach (var record in records)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                foreach (var (fieldName, value) in record.ProcessedFields)
                {
                    var trigrams = TrigramGenerator.GenerateWithDuplicates(value, TrigramGenerator.DefaultNgramSize);
                    record.FieldTrigrams[fieldName] = trigrams;

                    // Generate phonetic code if needed
                    if (_options.GetColumnOptions(fieldName).UsePhoneticSearch || _options.UsePhoneticMatching)
                    {
                        record.PhoneticCodes[fieldName] = phoneticEncoder.Encode(value, 8);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds record signatures and inverted index for fast candidate filtering.
    /// </summary>
    private void BuildRecordSignatures(List<ProcessedRecord> records)
    {
        // Uses the same parallel rule as preprocessing, based on the record count.
        if (_options.EnableParallelProcessing && records.Count >= _options.ParallelThreshold)
        {
            var parallelOptions = CreateParallelOptions();

            Parallel.ForEach(records, parallelOptions, record =>
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                // Each record's signature is assigned independently, so parallel iterations share
                // no writes.
                GenerateRecordSignature(record);
            });
        }
        else
        {
            foreach (var record in records)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();
                GenerateRecordSignature(record);
            }
        }
    }

    /// <summary>
    /// Maps each signature trigram to the indices of the records that contain it.
    /// </summary>
    private static Dictionary<string, List<int>> BuildInvertedIndex(List<ProcessedRecord> records)
    {
        // Positions are appended as records are visited from index 0 upward, and each record's
        // signature is a set, so every list is ascending and free of repeats: if records 0 and 3
        // both contain a trigram, its list is [0, 3].
        var index = new Dictionary<string, List<int>>();

        for (int i = 0; i < records.Count; i++)
        {
            foreach (var trigram in records[i].SignatureTrigrams)
            {
                if (!index.TryGetValue(trigram, out var indices))
                {
                    indices = new List<int>();
                    index[trigram] = indices;
                }

                indices.Add(i);
            }
        }

        return index;
    }

    /// <summary>
    /// Compares all pairs of records for duplicates using indexed candidate filtering.
    /// </summary>
    private void CompareRecordsForDuplicatesIndexed(List<ProcessedRecord> records, MatchResultSet resultSet)
    {
        // Build record signatures first
        BuildRecordSignatures(records);

        // Build inverted index
        var index = BuildInvertedIndex(records);

        // Used only as the progress denominator. The cast to long keeps n*(n-1) from overflowing
        // int: 100000 records give 4999950000 pairs.
        var totalPairs = (long)records.Count * (records.Count - 1) / 2;

        // Parallelism is decided by the record count here, because work is split per outer record
        // rather than per pair.
        if (_options.EnableParallelProcessing && records.Count >= _options.ParallelThreshold)
        {
            var results = new ConcurrentBag<MatchResult>();
            var processed = 0L;
            var parallelOptions = CreateParallelOptions();

            Parallel.For(0, records.Count, parallelOptions, i =>
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                // Get candidates from index (only compare with higher indices to avoid duplicates)
                var candidates = new HashSet<int>();

                // A record that shares several trigrams with record i appears in several index
                // lists, so the HashSet ensures it is scored only once.
                foreach (var trigram in records[i].SignatureTrigrams)
                {
                    if (index.TryGetValue(trigram, out var indices))
                    {
                        foreach (var j in indices)
                        {
                            if (j > i) candidates.Add(j);
                        }
                    }
                }

                foreach (var j in candidates)
                {
                    // Runs the full weighted comparison; the index decides only which pairs get
                    // here, not their score.
                    var matchResult = CompareRecords(records[i], records[j]);
                    if (matchResult.Score >= _options.Threshold)
                    {
                        results.Add(matchResult);
                    }
                }

                // Counts finished outer records, not pairs, and every 100th record triggers a
                // report.
                var currentProcessed = Interlocked.Increment(ref processed);
                if (currentProcessed % 100 == 0)
                {
                    // Estimate actual pairs processed
                    var pairsProcessed = currentProcessed * (records.Count - 1) / 2;
                    // Estimates pairs as records done times (n-1)/2, the average number of pairs
                    // per record: with n = 1001 and 200 records done, it reports 100000 of 500500.
                    ReportProgress(DetectionPhase.Comparing, pairsProcessed, totalPairs, results.Count);
                }
            });

            // Results from the bag are added after the loop ends, in no fixed order.
            resultSet.AddRange(results);
        }
        else
        {
            var matchesFound = 0;
            var recordsProcessed = 0L;

            for (int i = 0; i < records.Count; i++)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                // Get candidates from index (only compare with higher indices to avoid duplicates)
                var candidates = new HashSet<int>();

                foreach (var trigram in records[i].SignatureTrigrams)
                {
                    if (index.TryGetValue(trigram, out var indices))
                    {
                        foreach (var j in indices)
                        {
                            if (j > i) candidates.Add(j);
                        }
                    }
                }

                foreach (var j in candidates)
                {
                    var matchResult = CompareRecords(records[i], records[j]);
                    if (matchResult.Score >= _options.Threshold)
                    {
                        resultSet.Add(matchResult);
                        matchesFound++;

                        // A MaxResults of 0 or less means no limit; once the limit is reached, the
                        // method returns at once and the remaining records are not scanned.
                        if (_options.MaxResults > 0 && resultSet.Count >= _options.MaxResults)
                        {
                            return;
                        }
                    }
                }

                recordsProcessed++;
                if (recordsProcessed % 100 == 0)
                {
                    var actualPairs = recordsProcessed * (records.Count - 1) / 2;
                    ReportProgress(DetectionPhase.Comparing, actualPairs, totalPairs, matchesFound);
                }
            }
        }
    }

    /// <summary>
    /// Compares all pairs of records for duplicates (original method, O(n²)).
    /// </summary>
    private void CompareRecordsForDuplicates(List<ProcessedRecord> records, MatchResultSet resultSet)
    {
        // The pair count drives both the parallel decision and progress: 200 records give 19900
        // pairs, compared against ParallelThreshold, unlike the record-count test used in
        // preprocessing.
        var totalPairs = (long)records.Count * (records.Count - 1) / 2;

        if (_options.EnableParallelProcessing && totalPairs >= _options.ParallelThreshold)
        {
            var results = new ConcurrentBag<MatchResult>();
            var processed = 0L;
            var parallelOptions = CreateParallelOptions();

            // GeneratePairs is lazy, so pairs are handed to workers as they are enumerated and are
            // never built into a list.
            Parallel.ForEach(GeneratePairs(records.Count), parallelOptions, pair =>
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                var matchResult = CompareRecords(records[pair.i], records[pair.j]);
                if (matchResult.Score >= _options.Threshold)
                {
                    results.Add(matchResult);
                }

                // Interlocked keeps the shared counter exact across threads; a report goes out
                // every 1000 pairs, with results.Count as the matches found so far.
                var currentProcessed = Interlocked.Increment(ref processed);
                if (currentProcessed % 1000 == 0)
                {
                    ReportProgress(DetectionPhase.Comparing, currentProcessed, totalPairs, results.Count);
                }
            });

            resultSet.AddRange(results);
        }
        else
        {
            var matchesFound = 0;
            var pairsProcessed = 0L;

            foreach (var (i, j) in GeneratePairs(records.Count))
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                var matchResult = CompareRecords(records[i], records[j]);
                if (matchResult.Score >= _options.Threshold)
                {
                    resultSet.Add(matchResult);
                    matchesFound++;

                    if (_options.MaxResults > 0 && resultSet.Count >= _options.MaxResults)
                    {
                        // Stops at the MaxResults limit under the same rule as the indexed path.
                        return;
                    }
                }

                pairsProcessed++;
                if (pairsProcessed % 1000 == 0)
                {
                    ReportProgress(DetectionPhase.Comparing, pairsProcessed, totalPairs, matchesFound);
                }
            }
        }
    }

    /// <summary>
    /// Compares records from source against all records in target.
    /// </summary>
    private void CrossCompareRecords(
        List<ProcessedRecord> sourceRecords,
        List<ProcessedRecord> targetRecords,
        MatchResultSet resultSet)
    {
        // Every source is scored against every target: 3 sources by 4 targets give 12 comparisons,
        // and that product is tested against ParallelThreshold.
        var totalComparisons = (long)sourceRecords.Count * targetRecords.Count;

        if (_options.EnableParallelProcessing && totalComparisons >= _options.ParallelThreshold)
        {
            var results = new ConcurrentBag<MatchResult>();
            var parallelOptions = CreateParallelOptions();

            // Work is split per source record, and each worker scans all targets for its source.
            Parallel.ForEach(sourceRecords, parallelOptions, source =>
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                foreach (var target in targetRecords)
                {
                    // The source is always passed first, so each MatchResult carries the source id
                    // before the target id.
                    var matchResult = CompareRecords(source, target);
                    if (matchResult.Score >= _options.Threshold)
                    {
                        results.Add(matchResult);
                    }
                }
            });

            resultSet.AddRange(results);
        }
        else
        {
            foreach (var source in sourceRecords)
            {
                _options.CancellationToken.ThrowIfCancellationRequested();

                foreach (var target in targetRecords)
                {
                    var matchResult = CompareRecords(source, target);
                    if (matchResult.Score >= _options.Threshold)
                    {
                        resultSet.Add(matchResult);

                        if (_options.MaxResults > 0 && resultSet.Count >= _options.MaxResults)
                        {
                            return;
                        }
                    }
                }

                if (_options.MaxResults > 0 && resultSet.Count >= _options.MaxResults)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns the preprocessed text of the fields to be matched, keyed by field name.
    /// </summary>
    private Dictionary<string, string> PreprocessFields(IReadOnlyDictionary<string, string> fields)
    {
        var processed = new Dictionary<string, string>();

        foreach (var (name, value) in fields)
        {
            // An empty MatchingColumns keeps every field; otherwise, fields not listed are dropped
            // here and are never scored.
            if (_options.MatchingColumns.Count > 0 && !_options.MatchingColumns.Contains(name))
            {
                continue;
            }

            var columnOptions = _options.GetColumnOptions(name);

            // For phonetic search, preprocess without phonetic encoding (we'll add phonetic scoring separately)
            if (columnOptions.UsePhoneticSearch)
            {
                columnOptions = columnOptions.Clone();
                columnOptions.UsePhoneticSearch = false;
            }

            // Later steps compare these processed strings, not the caller's original values.
            processed[name] = _preprocessor.Process(value, columnOptions);
        }

        return processed;
    }

    private MatchResult CompareRecords(ProcessedRecord record1, ProcessedRecord record2)
    {
        // Scores every field present in either record and returns their weight-averaged score.
        var fieldScores = new Dictionary<string, double>();
        var totalWeight = 0.0;
        var totalScore = 0.0;

        // Takes the union of both key sets; a field missing from one record becomes an empty
        // string below and is skipped.
        var allFields = record1.ProcessedFields.Keys.Union(record2.ProcessedFields.Keys).ToList();

        foreach (var fieldName in allFields)
        {
            var value1 = record1.ProcessedFields.GetValueOrDefault(fieldName, string.Empty);
            var value2 = record2.ProcessedFields.GetValueOrDefault(fieldName, string.Empty);

            // A field that is empty on either side adds neither score nor weight and is left out
            // of fieldScores; if every field is skipped, the final score is 0.0.
            if (string.IsNullOrEmpty(value1) || string.IsNullOrEmpty(value2))
            {
                continue;
            }

            double fieldScore;

            // Use pre-computed trigrams if available
            if (_options.PrecomputeTrigrams &&
                record1.FieldTrigrams.TryGetValue(fieldName, out var trigrams1) &&
                record2.FieldTrigrams.TryGetValue(fieldName, out var trigrams2))
            {
                // This path runs only when PrecomputeTrigrams is on and both records hold trigrams
                // for the field; those trigrams came from GenerateWithDuplicates.
                fieldScore = SimilarityScorer.CalculateBestSimilarity(value1, value2, trigrams1, trigrams2);

                // Apply phonetic bonus if enabled
                if ((_options.GetColumnOptions(fieldName).UsePhoneticSearch || _options.UsePhoneticMatching) &&
                    record1.PhoneticCodes.TryGetValue(fieldName, out var code1) &&
                    record2.PhoneticCodes.TryGetValue(fieldName, out var code2) &&
                    !string.IsNullOrEmpty(code1) && !string.IsNullOrEmpty(code2))
                {
                    if (code1 == code2)
                    {
                        // Equal non-empty codes raise the score to at least 0.85: a text score of
                        // 0.4 becomes 0.85, while 0.95 stays 0.95.
                        fieldScore = Math.Max(fieldScore, 0.85);
                    }
                }
            }
            else
            {
                // Fallback: compute similarity directly (slower path)
                var columnOptions = _options.GetColumnOptions(fieldName);
                // Passes only the column's flag, because CalculateFieldSimilarity adds the global
                // UsePhoneticMatching check itself.
                fieldScore = CalculateFieldSimilarity(value1, value2, columnOptions.UsePhoneticSearch);
            }

            fieldScores[fieldName] = fieldScore;

            var weight = _options.GetColumnOptions(fieldName).Weight;
            totalScore += fieldScore * weight;
            // Weighted mean: a name field with weight 2 scoring 0.9 and a city field with weight 1
            // scoring 0.6 give (1.8 + 0.6) / 3 = 0.8.
            totalWeight += weight;
        }

        // The guard avoids dividing by zero when no field was scored.
        var finalScore = totalWeight > 0 ? totalScore / totalWeight : 0.0;

        return new MatchResult(
            record1.Id,
            record2.Id,
            finalScore,
            fieldScores
        );
    }

    /// <summary>
    /// Raises text similarity to at least 0.85 when both values encode to the same non-empty code,
    /// like the bonus in CompareRecords, but encodes both values on every call instead of reading
    /// stored codes.
    /// </summary>
    private double CalculateFieldSimilarity(string value1, string value2, bool usePhonetic)
    {
        var similarity = SimilarityScorer.CalculateBestSimilarity(value1, value2);

        if (usePhonetic || _options.UsePhoneticMatching)
        {
            var encoder = new Metaphone3Encoder();
            var code1 = encoder.Encode(value1, 8);
            var code2 = encoder.Encode(value2, 8);

            if (!string.IsNullOrEmpty(code1) && !string.IsNullOrEmpty(code2) && code1 == code2)
            {
                similarity = Math.Max(similarity, 0.85);
            }
        }

        return similarity;
    }

    /// <summary>
    /// Lazily yields each unordered index pair once, with i &lt; j: a count of 3 gives (0,1),
    /// (0,2), (1,2), and a count of 0 or 1 yields nothing.
    /// </summary>
    private static IEnumerable<(int i, int j)> GeneratePairs(int count)
    {
        for (int i = 0; i < count - 1; i++)
        {
            for (int j = i + 1; j < count; j++)
            {
                yield return (i, j);
            }
        }
    }

    private ParallelOptions CreateParallelOptions()
    {
        // A ParallelDegree of 0 or less uses Environment.ProcessorCount; the token lets the
        // parallel loops stop on cancellation.
        return new ParallelOptions
        {
            MaxDegreeOfParallelism = _options.ParallelDegree > 0 ? _options.ParallelDegree : Environment.ProcessorCount,
            CancellationToken = _options.CancellationToken
        };
    }

    private void ReportProgress(DetectionPhase phase, long processed, long total, int matchesFound)
    {
        // A null Progress makes reporting a no-op; in parallel branches, Report can be called from
        // several threads at once.
        _options.Progress?.Report(new DetectionProgress
        {
            Phase = phase,
            Processed = processed,
            Total = total,
            MatchesFound = matchesFound
        });
    }

    /// <summary>
    /// Builds the signature trigrams of a record from all of its field values.
    /// </summary>
    private static void GenerateRecordSignature(ProcessedRecord record)
    {
        // Joins every processed field value with spaces, so the signature mixes all fields and two
        // records can become candidates through different fields.
        var combinedText = string.Join(" ", record.ProcessedFields.Values);
        record.SignatureTrigrams = TrigramGenerator.Generate(combinedText, TrigramGenerator.DefaultNgramSize);
    }

    /// <summary>
    /// Per-record working state: the constructor sets the id and processed fields,
    /// GenerateTrigramsForRecords fills FieldTrigrams and PhoneticCodes, and
    /// GenerateRecordSignature sets SignatureTrigrams. A record that skips a step keeps the empty
    /// default.
    /// </summary>
    private sealed class ProcessedRecord
    {
        public string Id { get; }
        public Dictionary<string, string> ProcessedFields { get; }

        /// <summary>
        /// Pre-computed trigrams for each field.
        /// </summary>
        public Dictionary<string, List<string>> FieldTrigrams { get; } = new();

        /// <summary>
        /// Pre-computed phonetic codes for each field.
        /// </summary>
        public Dictionary<string, string> PhoneticCodes { get; } = new();

        /// <summary>
        /// All unique trigrams from all fields (for index building).
        /// </summary>
        public HashSet<string> SignatureTrigrams { get; set; } = new();

        public ProcessedRecord(string id, Dictionary<string, string> processedFields)
        {
            Id = id;
            ProcessedFields = processedFields;
        }
    }
}
