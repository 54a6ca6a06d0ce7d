namespace NorneVik.Core;

/// Re-runs a saved recording through the server; the entry's words are replaced in place.
public static class HistoryRetry
{
	public enum Outcome { Transcribed, Silence, NoAudio, Failed, DailyLimit, NoSpeech }

	public static async Task<Outcome> RetryAsync(HistoryStore.Entry entry)
	{
		// No request goes out under an active daily limit.
		if (DailyLimit.Active is not null) return Outcome.DailyLimit;

		// The entry may have no recording saved, in which case the path is null.
		string path = HistoryStore.Shared.AudioPath(entry);
		if (path is null || !File.Exists(path)) return Outcome.NoAudio;

		try
		{
			var wav = await File.ReadAllBytesAsync(path);
			// The limit may have come up while this file was being read back.
			if (DailyLimit.Active is not null) return Outcome.DailyLimit;

			// The retry uses the current formatting and translate settings, not the ones in force
			// when the entry was first recorded.
			var result = await ServerClient.Shared.TranscribeAsync(
				wav, false, false,
				Settings.Shared.Formatting, Settings.Shared.TranslateEnabled,
				meta: DictationMeta.Retrying(entry.AppId));

			// No speech: put the recording back in its empty shape.
			if (result.Speech == SpeechVerdict.None)
			{
				HistoryStore.Shared.CompleteNoSpeech(entry.Id, Settings.Shared.KeepAudio);
				return Outcome.NoSpeech;
			}

			if (!TakeAnswers.HasWords(result.Text))
			{
				// Only a failed entry is deleted; a good entry keeps its old words when the retry
				// hears nothing.
				if (entry.Failed) HistoryStore.Shared.Delete(entry); // failed entry turned out empty
				return Outcome.Silence;
			}

			var outcome = result.Outcome;
			HistoryStore.Shared.CompleteRetry(
				entry.Id,
				result.Text,
				outcome == ServerClient.TranslateOutcome.TranslateFailed ? null : result.RawText,
				Settings.Shared.KeepAudio,
				translated: outcome == ServerClient.TranslateOutcome.Translated);
			return Outcome.Transcribed;
		}
		catch (ServerException ex) when (ex.Kind == ServerErrorKind.DailyLimit)
		{
			// Records the limit so the next retry returns DailyLimit before reading any audio.
			DailyLimit.Active = DailyLimit.From(
				ex.Code, ex.RetryAfter, DateTimeOffset.UtcNow);
			return Outcome.DailyLimit;
		}
		catch (Exception ex)
		{
			Log.Error("History", "Retry failed: " + ex.Message);
			return Outcome.Failed; // entry untouched; its audio is still on disk
		}
	}
}
