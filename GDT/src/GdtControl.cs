using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;

using CommonLibs;
using Database;

namespace GDT
{
    public enum GDT_LINE_TYPE
    {
        UNKNOWN = -1,
        DATE    = 0,
        TIME    = 1,
        NUM     = 2,
        STR     = 3,
        FLOAT   = 4
    }

    public enum GDT_BLOCK_ID
    {
        OBJ_UNKNOWN             = -1,
        OBJ_REQUEST             = 0,
        OBJ_ANNEX               = 1,
        OBJ_PHYSICIAN           = 2,
        OBJ_BASIC_DIAG          = 3,
        OBJ_PERMT_DIAG          = 4,
        OBJ_PERMT_MEDICA        = 5,
        OBJ_DIAGNOSIS           = 6,
        OBJ_ADMISSION           = 7,
        OBJ_HEADER              = 8,
        OBJ_PATIENT             = 9,
        OBJ_INVC_RECIPNT        = 10,
        OBJ_RECORD_END          = 11,
        OBJ_CERTIFICATE         = 12,
        OBJ_APPOINT_REQ         = 13,
        OBJ_REFERRAL            = 14,
        OBJ_INSURANCE_CARD      = 15,
    };

    public enum GDT_RECORD_ID
    {
        ID_UNKNOWN              = 0,
        REQUEST_MASTER_DATA     = 6300,
        TRANSMISSION_MASTER_DATA = 6301,
        REQUEST_NEW_EXAM        = 6302,
        CANCEL_REQUESTED_EXAM   = 6303,
        TRANSMISSION_EXAM_DATA  = 6310,
        DISPLAY_EXAM_DATA       = 6311,
    }

    public enum GDT_RECORD_ERROR
    {
        NO_ERROR        = 0,
        FILE_ABSENCE    = 1,
        WRONG_FORMAT    = 2,
        WRONG_BLOCK     = 3,
        WRONG_LINE      = 4,
        NO_HEADER       = 5,
        NO_PATIENT      = 6,
    }

    public enum GDT_TEST_ID
    {
        NONE = -1,
        ALLE01, ALLE02, ALLE03, ALLE04, ALLE05, ALLE06, ALLE07, ALLE08, ALLE09, ALLE10,
        ALLG00, APNO00, APNO01, APNO02, AUDI00, AUDI01, AUDI02, BDM00, BDM01, CTG01,
        DERM01, DICO01, DICO02, EKG00, EKG01, EKG02, EKG03, EKG04, ERGO00, ERGO01,
        ERGO02, ERGO03, ERGO04, ERGO05, ERGO06, ERGO07, ERGO08, ERGO09, ERGO10, ERGO11,
        FILE01, HAMA01, HAMA02, HAMA03, HAMA04, HAMA05, LUFU00, LUFU01, LUFU02, LUFU03,
        LUFU04, LUFU05, LUFU06, LUFU07, LUFU08, LUFU09, LUFU10, LUFU11, LUFU12, LUFU13,
        LUFU14, LUFU15, LUFU16, LUFU17, LUFU18, LUFU19, NEUR00, NEUR01, NEUR02, NEUR03,
        NEUR04, NEUR05, NEUR06, NEUR07, NEUR08, NEUR09, NEUR10, NEUR11, NEUR12, NULL01,
        OPTO00, OPTO01, OPTO02, OPTO03, OPTO04, OPTO05, OPTO06, OPTO07, OPTO08, OPTO09,
        OPTO10, OPTO11, OPTO12, OPTO13, OPTO14, PROV00, PROV01, PROV02, PROV03, PROV04,
        SCAN01, SONO00, SONO01, URO00,  URO01,  VDDS01, VIDE01, VIDE02, VIDE03, VIDE04,
        VIDE05, VIDE06, VIDE20, XRAY01, 
    }

    public enum GDT_FIELD_ID
    {
        FIELD_SW_MAKER              = 102,      // Software-Hersteller
        FIELD_SW_NAME               = 103,      // Softwarename
        FIELD_SW_VERSION            = 132,      // Versionsnummer der verwendeten Software
        FIELD_BSNR                  = 201,      // Institutionskennzeichen des durchführenden Arztes
        FIELD_PAYER_NAME            = 202,      // Kostenträgername
        FIELD_LANR                  = 212,      // Arztnummer mit Grundlage 0201
        FIELD_PMNT_MEDI_NUMBER      = 950,      // Verordnungsmenge mit Grundlage 9948/Tagesdosismenge mit Grundlage 0105/Verordnungsmenge
        FILLD_PMNT_MEDI_ADMIN       = 957,      // Applikationsart
        FIELD_PATIENT_ID            = 3000,     // Patienten-ID
        FIELD_PREFIX_NAME           = 3100,     // Namenszusatz
        FIELD_LAST_NAME             = 3101,     // Name, Vorsatzwort und Titel
        FIELD_FIRST_NAME            = 3102,     // Vorname
        FIELD_BIRTH_DATE            = 3103,     // Geburtsdatum
        FIELD_PATIENT_TITLE         = 3104,     // Titel (im Sinne von akademischem Titel) des Patienten, wenn getrennt von ‚3101‘ übertragen
        FIELD_INSURANCE_NUMBER      = 3105,     // Versicherungsnummer
        FIELD_RESIDENCE             = 3106,     // Ort für Postanschrift
        FIELD_STREET                = 3107,     // Straße und Hausnummer für Postanschrift
        FIELD_INSURANCE_STATUS      = 3108,     // Versicherungsschutz mit Grundlage 0004
        FIELD_GENDER                = 3110,     // Geschlecht mit Grundlage 3701***
        FIELD_POSTAL_CODE           = 3112,     // Postleitzahl für Postanschrift
        FIELD_HOMETOWN              = 3113,     // Wohnsitz des Patienten mit Grundlage 3333
        FIELD_RESIDENCE_COUNTRY     = 3114,     // Vollständiger Name des Landes des Patienten
        FIELD_HEALTH_INSURANCE      = 3116,     // Name der Krankenkasse im Klartext
        FIELD_HEALTH_CARD_NUM       = 3119,     // Krankenversichertennummer (KVNR) mit Grundlage 3716
        FIELD_CELLPHONE_NUMBER      = 3618,     // Rufnummer (einschließlich Vorwahl)
        FIELD_EMAIL_ADDRESS         = 3619,     // E-Mail-Adresse (einschließlich Servername, jedoch ohne vorangestelltem ‚mailto:‘)
        FIELD_HEIGHT_IN_CM          = 3622,     // Körpergröße in Zentimeter
        FIELD_WEIGHT_IN_KG          = 3623,     // Gewicht in Kilogramm
        FIELD_PHONE_NUMBER          = 3626,     // Rufnummer (einschließlich Vorwahl)
        FIELD_NATIVE_LANG           = 3628,     // Muttersprache mit Grundlage 3629
        FIELD_PMNT_DIAG_DAY         = 3649,     // Diagnosendatum 004
        FIELD_PMNT_DIAG             = 3650,     // Diagnose Patient/in 1009
        FIELD_PMNT_MEDI_DAY         = 3651,     // Datum der Medikation 004
        FIELD_PMNT_MEDICAMENT       = 3652,     // Medikament 1009
        FIELD_RISK_FACTOR           = 3654,     // Risikofaktoren 1009
        FIELD_ALLERGIES             = 3656,     // Allergien 1009
        FIELD_ACCIDENTS             = 3658,     // Unfallpatienten 1009
        FIELD_SURGERIES             = 3660,     // Bisherige Operationen 1009
        FIELD_ANAMESIS              = 3662,     // Allgemeinanamnese 1009
        FIELD_DELIVERIES_NUM        = 3664,     // Anzahl Entbindungen 1009
        FIELD_CHILDREN_NUM          = 3666,     // Anzahl lebende Kinder 1009
        FIELD_PREGNANCIES_NUM       = 3668,     // Anzahl Schwangerschaften 1009
        FIELD_PMNT_THERAPY          = 3670,     // Therapiemaßnahmen 1009
        FIELD_FLWUP_APPOINTMENT     = 3672,     // Bitte folgende Untersuchungen am xy ausführen 1009
        FIELD_PMNT_DIAG_ICDCODE     = 3673,     // Diagnose zur ICD-Code Zuordnung nach ICD-10-GM 5-stellig (Diagnosen aus dem ICD-Diagnosen Pool) 1009
        FIELD_DIAG_CONFIDENCE       = 3674,     // Diagnosesicherheit (siehe 6003) 1009
        FIELD_BODY_SIDE_LOCAL       = 3675,     // Seitenlokalisation (siehe 6004) 1009
        FIELD_DIAG_EXPLANATION      = 3676,     // Freitext zur Diagnose 1009
        FIELD_DIAG_DEROGATION       = 3677,     // Abweichung zur Diagnose 1009
        FIELD_LABEL_DIAG_CATEG      = 3700,     // Beschreibung auf Diagnosekategorien 1009
        FIELD_CONTENT_DIAG_CATEG    = 3701,     // Inhalt auf Diagnosekategorien 1009
        FIELD_INSUR_CONTRAC_NUM     = 4104,     // Vertragsnummer
        FIELD_PAYER_BILL_AREA       = 4106,     // Kassenärztliche Vereinigung (Kostenträger Abrechnung) mit Grundlage 0106
        FIELD_LAST_DAY_INSUR        = 4109,     // Letzter Tag der Kostenübernahme mit Grundlage 0106
        FIELD_VALID_TO_DATE         = 4110,     // Gültig bis Datum
        FIELD_HEALTH_INSUR_NUM      = 4111,     // IKNummer (aufdruckfest kodiert bzw. in Text) mit Grundlage 9104
        FIELD_INSUR_STATUS          = 4112,     // Versichertenstatus (Versicherungsart) mit Grundlage 4107
        FIELD_ADDITION_STATUS       = 4113,     // Zusatzstatus mit Grundlage 4108
        FIELD_FEES_SCHEDULE         = 4121,     // Gebührenordnung mit Grundlage 9133
        FIELD_BILLING_AREA          = 4122,     // Mit Grundlage 0106 (Abrechnungsbereich)
        FIELD_DESIRED_DATE          = 4200,     // Wunschdatum
        FIELD_CONSEQ_ACCIDENT       = 4202,     // Folgen von Unfall mit Grundlage 9107
        FIELD_TREATMENT_116B        = 4203,     // Behandlung nach § 116b mit Grundlage 1005
        FIELD_RESTRICT_ENTITLE      = 4204,     // Krankenkasse / Kasse hat Restriktionen im Leistungsanspruch mit Grundlage 1005
        FIELD_ASSIGNMENT            = 4205,     // Überweisung des Hausarztes (Ja/Nein) mit Grundlage 1005
        FIELD_SUSPECTED_DIAG        = 4207,     // Verdachtsdiagnose mit Grundlage 9106
        FIELD_FINDING_MEDICATION    = 4208,     // Befund/Arrzneimittel (Ja/Nein) mit Grundlage 1005
        FIELD_ASSIGN_DIAG_SUSPEC    = 4209,     // Überweisung bei Verdachtsdiagnose (Ja/Nein) mit Grundlage 1005
        FIELD_INITIATOR_NUM         = 4217,     // Lebenslange Arztnummer (LANR) des Veranlassers mit Grundlage 0201
        FIELD_REFERING_NUM          = 4218,     // Lebenslange Arztnummer (LANR) des Veranlassers mit Grundlage 0201
        FIELD_REFERRAL_FROM         = 4219,     // Überweisung von mit Grundlage 9137
        FIELD_REFERRAL_TO           = 4220,     // Überweisung an mit Grundlage 9138
        FIELD_TREAT_TYPE            = 4221,     // Behandlungsart mit Grundlage 9134
        FIELD_MEDI_INDICA_EXCPT     = 4229,     // Medizinische Indikation liegt vor (Ja/Nein) mit Grundlage 1005
        FIELD_KNOWN_INFECTION       = 4231,     // Bekanntes Keimrisiko / Keimbefall/übertragbare Krankheit mit Grundlage 2109
        FIELD_HOPITAL_NAME          = 4237,     // Name des behandelten Krankenhauses
        FIELD_LANR_INITIATOR        = 4241,     // Lebenslange Arztnummer (LANR) des Veranlassers mit Grundlage 0201
        FIELD_LANR_REFERRING        = 4242,     // Lebenslange Arztnummer (LANR) des überweisenden Arztes
        FIELD_ICD_CODE              = 6001,     // ICD-Code nach ICD-10-GM 5-stellig
        FIELD_DIAG_CONFIDENCE2      = 6003,     // Diagnosesicherheit mit Grundlage 6002
        FIELD_BODY_LOCAL            = 6004,     // Seitenlokalisation mit Grundlage 6005
        FIELD_DIAG_EXPLAIN          = 6006,     // Freitext zu Diagnosenzusatz
        FIELD_DIAG_DEROGATION2      = 6008,     // Abweichung zur ICD hinsichtlich Lokalisation
        FIELD_STORAGE_DAY           = 6200,     // Max. Aufbewahrungsdauer der Unterlagen (Tage)
        FIELD_ELICITAE_TIME         = 6201,     // Erhebungszeitpunkt
        FIELD_CURR_DIAG             = 6205,     // Gegenwärtige Diagnose
        FIELD_CNTL_PHARMACE         = 6206,     // Kontroll-Pharmaka
        FIELD_PRESCRIB_MEDI         = 6210,     // Rezeptpflichtige Medikamente
        FIELD_NONPRESCRIB_MEDI      = 6211,     // Nicht rezeptpflichtige Medikamente u. Nahrungsmittelergänzungen
        FIELD_PACK_NUM              = 6214,     // Anzahl der Packungen
        FIELD_INTAKE_INFO           = 6218,     // Einnahme !DIN A 8176-2!
        FIELD_FINDINGS              = 6220,     // Befundergebnisse
        FIELD_EXTERNAL_FINDINGS     = 6221,     // Fremdbefundanamnese
        FIELD_NEXTLINE_COUNT        = 6226,     // „Kommentarrest“
        FIELD_COMMENTRARY           = 6227,     // Weitere Kommentare
        FIELD_CHARTS_TEXT           = 6228,     // Erläuternder Text zu Diagrammen
        FIELD_ARCHIVE_ATTRIBUTE     = 6302,     // Archivierungskennzeichen mit Grundlage 6301
        FIELD_ARCHIVE_FORMAT        = 6303,     // Archivtyp mit Grundlage 6300
        FIELD_ARCHIVE_DESC          = 6304,     // DICOM oder Archivbezeichnung
        FIELD_ARCHIVE_PATH          = 6305,     // File, Archivort, ggf. URL usw.
        FIELD_ARCHIVE_DESC64        = 6329,     // Kann am Ende eines Datentypblocks anstelle von 6304 stehen (maximal 64 Zeichen)
        FIELD_FREE_CATEGORY0        = 6330,     // Attribution des Patienten (möglichst mit Grundlage 0347)
        FIELD_FREE_CATEGORY1        = 6331,     // Refertyp
        FIELD_FREE_CATEGORY2        = 6332,     // Refertyp
        FIELD_FREE_CATEGORY3        = 6333,     // Faktenzustand
        FIELD_FREE_CATEGORY4        = 6334,     // Vorgangs-ID (Vorgangs-ID am Anfang von 6334 muss gemäß Grundlage 0301 maskiert sein!)
        FIELD_FREE_CATEGORY5        = 6335,     // Anzahl Referenzen (Probleme/Alarme)
        FIELD_FREE_CATEGORY6        = 6336,     // DownTime-ID
        FIELD_FREE_CATEGORY7        = 6337,     // Ansichtsmodus im RIS
        FIELD_FREE_CATEGORY8        = 6398,     // Level Of Care
        FIELD_FREE_CATEGORY9        = 6399,     // Strukturierter Befund wird im Sende-Feld 6329 mit Grundlage 0123 angegeben
        FIELD_FREE_CHARGE           = 6406,     // freie Liquidation
        FIELD_NOCTU                 = 6407,     // Nachtpauschale in Cent ohne den Nachkommateil
        FIELD_BVG                   = 6408,     // Mit Grundlage 6501
        FIELD_UNFALL                = 6409,     // Mit Grundlage 6501
        FIELD_SAME_OR_NOT           = 6431,     // Gleichartiger Versuch am hören anderen Ohr (Ja/Nein) bei Grundlage 1005
        FIELD_RECORD_ID             = 8000,     // Satzart
        FIELD_RECORD_LENGTH         = 8100,     // Länge des Datensatzes (inklusive ‚8100‘ und allen CRLF)
        FIELD_OBJECT_ID             = 8200,     // Kennung des Untersuchungsobjekts mit Grundlage 0203
        FIELD_OBJECT_END            = 8201,     // Ende des Untersuchungsobjekts mit Grundlage 0203 (aus Kompatibilitätsgründen unterstützt FIELD_TERMINAL auch das alte GDT und sendet Endesatz FIELD_TERMINAL)
        FIELD_RECORD_END            = 8202,     // Ende des Datensatzes mit Grundlage 0204
        FIELD_REQ_ID                = 8310,     // Anforderungsident
        FIELD_REQ_UID               = 8314,     // Anforderungsuident
        FIELD_RECEIVER_ID           = 8315,     // Empfängeridentifikation
        FIELD_SENDER_ID             = 8316,     // Absenderidentifikation
        FIELD_MEASURE_INFO          = 8402,     // Hinweise zur Maßeinheit mit Grundlage 8403
        FIELD_FEES_SCHEDULE2        = 8403,     // Gebührenordnung mit Grundlage 9133
        FIELD_SUBCATEGORY_MINFO     = 8404,     // Unterkategorien auf Maßeinheitinfo mit Grundlage 1007
        FIELD_PATIENT_INFO          = 8405,     // Hinweis zum Untersuchungsobjekt
        FIELD_PATIENT_GENDER        = 8407,     // Geschlecht des Patienten mit Grundlage 3701***
        FIELD_TEST_ID               = 8410,     // Kennung der Untersuchung mit Grundlage 8402
        FIELD_TEST_NAME             = 8411,     // Bezeichnung der Eigenschaft
        FIELD_TEST_OID              = 8412,     // Identifikation der Untersuchung im OID-Format
        FIELD_TEST_DEVICE_ID        = 8413,     // Gerätekennung in der Eigenschaft
        FIELD_TEST_STATUS           = 8418,     // Kennung des Ergebnistyps mit Grundlage 8402
        FIELD_TEST_VALUE            = 8420,     // Wert der Eigenschaft in der Maßeinheit
        FIELD_TEST_UNIT             = 8421,     // Maßeinheit mit Grundlage 8402
        FIELD_BUDGET_FREE           = 8425,     // Leistung im Laufe eines Quartals nicht vergütet mit Grundlage 1005 (not)
        FIELD_SAMPLE_ID             = 8428,     // Kennung der erzeugenden Probe
        FIELD_SAMPLE_INDEX          = 8429,     // Kennung der erzeugenden Untersuchung
        FIELD_SAMPLE_LABEL          = 8430,     // Identifikator der Probe
        FIELD_SAMPLE_SPEC           = 8431,     // Bemerkung zur Probe
        FIELD_TEST_DATE             = 8432,     // Datum der Untersuchung
        FIELD_TEST_TIME             = 8433,     // Uhrzeit des Eingabezeitpunktes
        FIELD_STREAM_UNIT           = 8437,     // Kurveneinheiten (X-Y) falls Kurve in ‚8438:8438‘ wird mit Hilfe der Grundlage 9216 spezifiziert
        FIELD_STREAM_DATA           = 8438,     // Darstellung einer Kurve : Einzelkurve 8 Chars ‚-9.9999‘ pro Wert nach Grundlage 9216 Anzahl der Kurvenwerte direkt durch „HBlob“ auf ‚8438‘ angegeben Großkurve Nacheinander XML nach Grundlage 9216 Nach dem Komponenten-Schlüssel auf ‚8437‘ das Abstandsfeldtrennzeichen. In der „HBlob“ werden die durch Abstand getrennten XML-Blöcke direkt aneinander gereiht. Jeder XML-Block für sich muss dabei allerdings gültig sein. Die XML-Blöcke enthalten: – Vollgröße der zu uebertragenden Grossgrafik in Pixel,- Bezugsdatum und Zeit der Messwerte im Format: YYYYMMDDhhmmss , optional – Zeitabstand in Mikrosekunden von X-Zeitpunkt zu X-Zeitpunkt und Anzahl der Datenwerte, alternativ dazu ein-Datenwert und Zeitpunkt je Position
        FIELD_TEST_TIME2            = 8439,     // Uhrzeit
        FIELD_NORMAL_VALUE          = 8460,     // Referenzwert im Normalbereich
        FIELD_NORMAL_VALUE_LO       = 8461,     // Referenzbereich unterer Wert mit HZV-Wert nach Grundlage 8402
        FIELD_NORMAL_VALUE_HI       = 8462,     // Referenzbereich oberer Wert mit HZV-Wert nach Grundlage 8402
        FIELD_COMMENT               = 8470,     // Kommentar zur Untersuchung
        FIELD_RESULT_TEXT           = 8480,     // sonstige Bestimmungen (Grundlage 8401) / Allgemeinbeschreibung des Abrechnungsgefäßes
        FIELD_URGENCY               = 8501,     // Dringlichkeit der Behandlung mit Grundlage 9134
        FIELD_INTAKE_MEDI           = 8504,     // freie Medikamenteneinnahme berücksichtigt
        FIELD_PREGNANCY             = 8510,     // Schwangerschaft gemäß Patientenstatus bekannt
        FIELD_GESTATION_LEN         = 8511,     // Schwangerschaftsdauer
        FIELD_CYCLE_1STDAY          = 8512,     // 1. Tag der letzten Regelblutung
        FIELD_RECIPENT_NAME         = 8601,     // Kostenrechnung: abweichender Rechnungsempfänger 3/1 Name
        FIELD_RECIPENT_TITLE        = 8602,     // Akadem. Grad /Rechnungsempfänger 3/2 Titel
        FIELD_RECIPENT_CITY         = 8606,     // Rechnungsempfänger Ort
        FIELD_RECIPENT_STREET       = 8607,     // Rechnungsempfänger Staße
        FIELD_COMMENTARY_NUM        = 8608,     // Anzahl Kommentarzeilen mit Grundlage 0116
        FIELD_BILLING_TYPE          = 8609,     // Abrechnungsart mit Grundlage 0103
        FIELD_PRIV_CHARGE           = 8610,     // Rechnungsbetrag Privatliquidation mit Grundlage 6407
        FIELD_PRINCIPAL             = 8615,     // Liquidation nach GOÄ mit Grundlage 6407
        FIELD_SIGNATURE             = 8990,     // Unterschrift
        FIELD_CREATION_DATE         = 9103,     // Erstellungsdatum/-Uhrzeit (originalerstellungsdatum des fachlichen Jobs)
        FIELD_COUNTER_URL           = 9152,     // URL für Zählerstand und Download-Freigabe
        FIELD_DESCRIPTION_URL       = 9153,     // URL des Beschreibungsdokuments
        FIELD_URL                   = 9154,     // URL Link für gestüztes Routing bzw. Hinweise auf Folgeanforderungen
        FIELD_CHAR_TYPE             = 9206,     // Zeichensatz mit Grundlage 9106
        FIELD_GDT_VERSION           = 9218,     // GDT Version (Version GDT 3.2 wird wie folgt explizit angegeben 03.20
    };

    public class GdtSession
    {
        public delegate void GdtWorklistUpdateCallback();

        public bool AutoMode { get; set; }
        public string RemoteId { get; set; }
        public string DeviceId { get; set; }
        public string SharedFolder { get; set; }
        public int FileNameMode { get; set; }
        public int CycleTime { get; set; }
        public DateFormatEnum DateFormat { get; set; }
        public bool IsWorking { get; private set; } = false;

        public event GdtWorklistUpdateCallback Updated = null;

        private static readonly GdtSession _instance = new GdtSession();

        private Thread _thread = null;
        private string _fileFilter = "*";
        private SmbFileContainer _fileContainer = null;

        private object _lockObj = new object();

        private GdtSession()
        { }

        public static GdtSession GetInstance()
        {
            return _instance;
        }

        public async Task<bool> Open(string id, string passwd)
        {
            if (IsWorking)
            {
                // When the session is already running, it is only restarted if the configured
                // folder has changed. Opening again against the same folder returns false and
                // leaves the running monitor as it is.
                if (_fileContainer.NetworkPath != SharedFolder)
                {
                    await Close();
                }
                else
                {
                    return false;
                }
            }

            // All three settings must be non-empty before any connection is tried. A null
            // RemoteId, DeviceId or SharedFolder throws here rather than returning false.
            if ((RemoteId.Length > 0) && (DeviceId.Length > 0) && (SharedFolder.Length > 0))
            {
                // Only files whose names start with the device id are polled, so other devices'
                // files in the shared folder are ignored.
                _fileFilter = DeviceId + "*";

                _fileContainer = new SmbFileContainer(SharedFolder, id, passwd);
                if (await _fileContainer.IsValidConnectionAsync())
                {
                    // IsWorking is set before the thread starts, because the monitor loop exits at
                    // once when it is false.
                    IsWorking = true;
                    _thread = new Thread(monitor)
                    {
                        Priority = ThreadPriority.Normal
                    };
                    _thread.Start();

                    return true;
                }
            }

            return false;
        }

        private void monitor()
        {
            // The loop re-reads IsWorking on each cycle. Close clears the flag and interrupts the
            // sleep, so the thread ends after at most one more fetch.
            while (IsWorking)
            {
                // Each cycle fetches only when AutoMode is true. In manual mode the loop only
                // sleeps, and GetRecord does the fetching on demand.
                fetchRecord(AutoMode);

                try
                {
                    // Interrupt from Close ends the sleep early with ThreadInterruptedException.
                    // It is swallowed so the loop can see the cleared flag and end normally.
                    Thread.Sleep(CycleTime);
                }
                catch { }
            }
        }

        public async Task Close()
        {
            if (IsWorking)
            {
                // The flag is cleared before the interrupt so the woken thread leaves its loop
                // instead of sleeping again.
                IsWorking = false;

                // Join blocks until the monitor thread ends, so it runs on a pool thread to keep
                // the caller from blocking.
                await Task.Run(() =>
                {
                    _thread?.Interrupt();
                    _thread?.Join();
                });
            }
        }

        public async Task<bool> GetRecord()
        {
            // A manual fetch is refused in AutoMode, so it cannot run alongside the monitor
            // thread's own fetch of the same files.
            if (IsWorking && !AutoMode)
            {
                await Task.Run(() => fetchRecord());

                return true;
            }

            return false;
        }

        private void fetchRecord(bool forced = true)
        {
            if (forced)
            {
                List<string> files = _fileContainer.ListFiles(_fileFilter);

                foreach (string file in files)
                {
                    // The local copy keeps the remote file name in the temp folder, so two remote
                    // files with the same name would overwrite each other's copies there.
                    string tempfile = System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(file);
                    _fileContainer.FetchFile(tempfile, file);

                    GdtRecordReader record = new GdtRecordReader();
                    // The remote file is deleted only after it loads and has been handled. A file
                    // that fails to load stays in the shared folder and is fetched again on every
                    // cycle.
                    if (record.Load(tempfile))
                    {
                        treatAsWorklist(record);
                        _fileContainer.DeleteFile(file);
                    }

                    try
                    {
                        // Any failure to remove the local temp copy is ignored so the remaining
                        // files still get processed.
                        System.IO.File.Delete(tempfile);
                    }
                    catch { };
                }
            }
        }

        private void treatAsWorklist(GdtRecordReader record)
        {
            record.ParseRecord(DateFormat);

            // Only ECG orders, EKG00 to EKG04, are acted on. Records for every other test id are
            // dropped without a worklist change or an Updated event, but their files are still
            // deleted from the shared folder.
            switch (record.GetOrderID())
            {
                case GDT_TEST_ID.EKG00:
                case GDT_TEST_ID.EKG01:
                case GDT_TEST_ID.EKG02:
                case GDT_TEST_ID.EKG03:
                case GDT_TEST_ID.EKG04:
                    // Master data and new-exam requests both create a worklist entry. A cancel
                    // removes it, and any other record type changes nothing but still raises
                    // Updated.
                    switch (record.Id)
                    {
                        case GDT_RECORD_ID.TRANSMISSION_MASTER_DATA:
                        case GDT_RECORD_ID.REQUEST_NEW_EXAM:
                            makeWorklist(record);
                            break;
                        case GDT_RECORD_ID.CANCEL_REQUESTED_EXAM:
                            cancelWorklist(record);
                            break;
                    }
                    Updated?.Invoke();
                    break;
            }
        }

        private void makeWorklist(GdtRecordReader record)
        {
            String df = Utils.DateFormatStringFrom(DateFormat);
            String physician = null;

            GdtBlock block = record.FindBlock(GDT_BLOCK_ID.OBJ_PHYSICIAN);
            if (block != null)
            {
                GdtLine line = block.FindLine(GDT_FIELD_ID.FIELD_LANR);
                if (line != null)
                {
                    // When the LANR content does not read as a number, lanr keeps whatever the out
                    // call leaves in it, and that value becomes the physician text.
                    line.GetContent(out Int32 lanr);
                    physician = lanr.ToString();
                }
            }

            Worklist work = new Worklist
            {
                Type = StudyEnum.EKG,
                ScheduleTime = Utils.Truncate(DateTime.Now),
                AccessNum = record.FileNumber.ToString(),
                Physician = physician,
                PatientId = record.PatientId,
                FirstName = record.PatientNameFirst,
                LastName = record.PatientNameLast,
                Gender = Utils.GenderEnumFrom(record.PatientGender == 1 ? 'M' : 'F'),
                Race = (RaceEnum)(-1),
                Height = record.PatientHeight,
                Weight = record.PatientWeight,
                AgeUnit = AgeEnum.YEAR
            };

            // A missing birthday falls back to today, which gives an age of 0.
            if (String.IsNullOrEmpty(record.PatientBirthday))
            {
                work.Birthday = DateTime.Now.Date;
            }
            else
            {
                // ParseExact throws a FormatException when the birthday text does not match the
                // configured date format, and nothing in this method catches it.
                work.Birthday = DateTime.ParseExact(record.PatientBirthday, df, null);
            }
            if (work.Birthday.Year == 1)
            {
                work.Birthday = DateTime.Now.Date;
            }
            // Age in whole years uses 365-day years and ignores leap days. For example, 3652 days
            // gives 3652 / 365 = 10. Days just before a birthday can therefore already count as
            // the next year.
            work.Age = (DateTime.Now.Date - work.Birthday).Days / 365;

            SecureSQLite3Interface.GetInstance().CreateRecord(work);
        }

        private void cancelWorklist(GdtRecordReader record)
        {
            // The cancel entry carries only the patient id, the ECG type and the current time.
            // Which stored entries DeleteRecords matches with these fields is decided inside it.
            var worklists = new List<Worklist>
            {
                new Worklist
                {
                    PatientId = record.PatientId,
                    Type = StudyEnum.EKG,
                    ScheduleTime = DateTime.Now
                }
            };

            SecureSQLite3Interface.GetInstance().DeleteRecords(worklists);
        }

        public StudyStatusEnum SendRecord(GdtRecordWriter record, CancellationToken token)
        {
            // The lock serializes senders so that two results never build, write and delete the
            // same temp file name at once.
            lock (_lockObj)
            {
                string file = RemoteId + DeviceId;

                if (record.FileNumber > 0)
                {
                    string num;
                    // File numbers below 1000 are zero-padded to three digits, so 7 becomes "007".
                    // Numbers of 1000 or more are used as they are, so 1234 becomes "1234".
                    if (record.FileNumber >= 1000)
                    {
                        num = record.FileNumber.ToString();
                    }
                    else
                    {
                        num = record.FileNumber.ToString("D3");
                    }

                    // Mode 0 gives RemoteId+DeviceId+".007", mode 1 gives
                    // RemoteId+DeviceId+".GDT", and mode 2 gives RemoteId+DeviceId+"_007.GDT". Any
                    // other mode leaves the name with no extension.
                    switch (FileNameMode)
                    {
                        case 0:     // Deviceka.nn
                            file += "." + num;
                            break;
                        case 1:     // DeviceGDT
                            file += ".GDT";
                            break;
                        case 2:     // Deviceka_nnn.GDT
                            file += "_" + num + ".GDT";
                            break;
                    }
                }
                else
                {
                    // Without a positive file number, the fixed ".GDT" name is always used.
                    file += ".GDT";
                }

                string path = System.IO.Path.GetTempPath() + file;
                if (!record.Save(path))
                {
                    return StudyStatusEnum.ABORTED;
                }

                StudyStatusEnum ret = _fileContainer.CopyFile(path, token);
                // The local temp file is deleted whether or not the copy succeeded.
                System.IO.File.Delete(path);

                if (ret != StudyStatusEnum.COMPLETED)
                {
                    return StudyStatusEnum.ABORTED;
                }

                // Cancellation is checked only after the copy has finished. The result file is
                // then removed from the share, and annex files are not sent.
                if (token.IsCancellationRequested)
                {
                    // The full local temp path is passed here. The remote name in the share is
                    // decided inside DeleteFile.
                    _fileContainer.DeleteFile(path);
                    return StudyStatusEnum.CANCELLED;
                }

                // Annex files are expected in the temp folder under their bare names and are sent
                // after the result file. Each one's local copy is deleted once it has been copied.
                foreach (var annex in record.AnnexFiles)
                {
                    string filepath = System.IO.Path.GetTempPath() + annex;
                    try
                    {
                        // A failed copy status or a thrown exception aborts the send.
                        if (_fileContainer.CopyFile(filepath, token) != StudyStatusEnum.COMPLETED)
                        {
                            return StudyStatusEnum.ABORTED;
                        }
                        System.IO.File.Delete(filepath);
                    }
                    catch (Exception)
                    {
                        return StudyStatusEnum.ABORTED;
                    }

                    // On cancellation, annex files already copied stay in the share and only the
                    // current one is deleted.
                    if (token.IsCancellationRequested)
                    {
                        _fileContainer.DeleteFile(filepath);
                        return StudyStatusEnum.CANCELLED;
                    }
                }

                return StudyStatusEnum.COMPLETED;
            }
        }
    }
}
