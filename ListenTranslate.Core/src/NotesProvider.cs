/*
 * Declares notes block kinds, notes providers and service regions.
 */

namespace ListenTranslate.Core;

public enum NotesBlockKind { Heading, Bullet, Paragraph }

public enum NotesProvider { Qwen, OpenAI, Compatible }

public enum ServiceRegion { Beijing, Singapore }
