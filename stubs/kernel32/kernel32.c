/*
 * Stand-in for Windows' kernel32.dll, for running the companion under Mono on Linux. It is not
 * kernel32: it holds only GetUserDefaultUILanguage, which Messages.FromWindows asks. Mono's own
 * config maps kernel32.dll to the runtime itself, so a libkernel32.so is never opened; Mono then
 * finds the function in the process, where stubs/run puts this library with LD_PRELOAD.
 */
#include <stdlib.h>
#include <string.h>

/* The languages that Messages knows, each with its Windows primary language id. */
static const struct { const char *name; unsigned short id; } languages[] = {
    { "en", 0x09 }, { "es", 0x0A }, { "pt", 0x16 }, { "fr", 0x0C }, { "de", 0x07 }, { "it", 0x10 },
    { "zh", 0x04 }, { "ja", 0x11 }, { "ko", 0x12 }, { "ar", 0x01 }, { "hi", 0x39 }, { "ru", 0x19 },
};

/* Chinese is told apart by the territory; another or none is Simplified Chinese (China). */
static const struct { const char *territory; unsigned short id; } chinese[] = {
    { "CN", 0x0804 }, { "TW", 0x0404 }, { "HK", 0x0C04 }, { "MO", 0x1404 }, { "SG", 0x1004 },
};

/*
 * The user's locale as a Linux program reads it (the first set and non-empty of LC_ALL,
 * LC_MESSAGES and LANG, as language[_territory][.codeset][@modifier]), answered as a LANGID with
 * the default sublanguage. Unset, C, POSIX or a language that Messages does not know is English.
 */
unsigned short GetUserDefaultUILanguage(void)
{
    static const char *names[] = { "LC_ALL", "LC_MESSAGES", "LANG" };
    const char *locale = NULL;
    for (size_t i = 0; i < sizeof names / sizeof names[0] && (locale == NULL || *locale == 0); i++) {
        locale = getenv(names[i]);
    }
    if (locale == NULL) {
        return 0x0409;
    }

    size_t length = strcspn(locale, "_.@");
    const char *territory = locale[length] == '_' ? locale + length + 1 : "";
    size_t territory_length = strcspn(territory, ".@");
    for (size_t i = 0; i < sizeof languages / sizeof languages[0]; i++) {
        if (strlen(languages[i].name) != length || strncmp(locale, languages[i].name, length) != 0) {
            continue;
        }
        if (languages[i].id == 0x04) {
            for (size_t j = 0; j < sizeof chinese / sizeof chinese[0]; j++) {
                if (territory_length == 2 && strncmp(territory, chinese[j].territory, 2) == 0) {
                    return chinese[j].id;
                }
            }
            return 0x0804;
        }
        return 0x0400 | languages[i].id;
    }
    return 0x0409;
}
