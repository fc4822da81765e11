/*
 * Static tables translate between GDT enum values and their text or type forms: field IDs to the
 * line type that tells how a field value is read, test IDs to their code strings and back, and
 * block IDs to English or German object names and back. All tables are built once when the type is
 * first used and are only read afterwards. The lookup methods therefore share no mutable state and
 * need no particular call order. GetTypeOfField, GetStringOfTest, GetStringOfObject and GetBlockId
 * answer a key absent from their table with UNKNOWN, null or OBJ_UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GDT
{
    /// <summary>
    /// Has no instance fields; every member is static, so callers use the methods on the type
    /// itself. The private tables are filled by their initializers before the first member is used,
    /// and the code here only reads them afterwards. That is why concurrent callers can look values
    /// up without locking. A duplicate key in any initializer would make Add throw, so the type
    /// would fail to initialize and every later use would throw TypeInitializationException.
    /// </summary>
    public class GdtDefines
    {
        /// <summary>
        /// Gives each listed field the value type a reader or writer uses to handle it: STR, NUM,
        /// DATE, TIME or FLOAT. The type comes from this table alone, not from the field's name.
        /// For example, FIELD_TEST_VALUE maps to FLOAT, FIELD_ELICITAE_TIME to TIME, and all ten
        /// FIELD_FREE_CATEGORY entries to STR. A field ID added to the enum but not listed here is
        /// reported by GetTypeOfField as UNKNOWN. Each key may appear only once, because the
        /// initializer calls Add for every pair.
        /// </summary>
        static Dictionary<GDT_FIELD_ID, GDT_LINE_TYPE> g_fields = new Dictionary<GDT_FIELD_ID, GDT_LINE_TYPE>
        {
            { GDT_FIELD_ID.FIELD_SW_MAKER, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SW_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SW_VERSION, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_BSNR, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PAYER_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_LANR, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PMNT_MEDI_NUMBER, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FILLD_PMNT_MEDI_ADMIN, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PATIENT_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PREFIX_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_LAST_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FIRST_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_BIRTH_DATE, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_PATIENT_TITLE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_INSURANCE_NUMBER, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RESIDENCE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_STREET, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_INSURANCE_STATUS, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_GENDER, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_POSTAL_CODE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_HOMETOWN, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RESIDENCE_COUNTRY, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_HEALTH_INSURANCE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_HEALTH_CARD_NUM, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CELLPHONE_NUMBER, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_EMAIL_ADDRESS, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_HEIGHT_IN_CM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_WEIGHT_IN_KG, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PHONE_NUMBER, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_NATIVE_LANG, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PMNT_DIAG_DAY, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_PMNT_DIAG, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PMNT_MEDI_DAY, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_PMNT_MEDICAMENT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RISK_FACTOR, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ALLERGIES, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ACCIDENTS, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SURGERIES, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ANAMESIS, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DELIVERIES_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_CHILDREN_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PREGNANCIES_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PMNT_THERAPY, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FLWUP_APPOINTMENT, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_PMNT_DIAG_ICDCODE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DIAG_CONFIDENCE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_BODY_SIDE_LOCAL, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DIAG_EXPLANATION, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DIAG_DEROGATION, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_LABEL_DIAG_CATEG, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CONTENT_DIAG_CATEG, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_INSUR_CONTRAC_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PAYER_BILL_AREA, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_LAST_DAY_INSUR, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_VALID_TO_DATE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_HEALTH_INSUR_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_INSUR_STATUS, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_ADDITION_STATUS, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FEES_SCHEDULE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_BILLING_AREA, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_DESIRED_DATE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CONSEQ_ACCIDENT, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_TREATMENT_116B, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_RESTRICT_ENTITLE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_ASSIGNMENT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SUSPECTED_DIAG, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FINDING_MEDICATION, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ASSIGN_DIAG_SUSPEC, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_INITIATOR_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_REFERING_NUM, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_REFERRAL_FROM, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_REFERRAL_TO, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TREAT_TYPE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_MEDI_INDICA_EXCPT, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_KNOWN_INFECTION, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_HOPITAL_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_LANR_INITIATOR, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_LANR_REFERRING, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_ICD_CODE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DIAG_CONFIDENCE2, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_BODY_LOCAL, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DIAG_EXPLAIN, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_DIAG_DEROGATION2, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_STORAGE_DAY, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_ELICITAE_TIME, GDT_LINE_TYPE.TIME},
            { GDT_FIELD_ID.FIELD_CURR_DIAG, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CNTL_PHARMACE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PRESCRIB_MEDI, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_NONPRESCRIB_MEDI, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PACK_NUM, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_INTAKE_INFO, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FINDINGS, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_EXTERNAL_FINDINGS, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_NEXTLINE_COUNT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_COMMENTRARY, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CHARTS_TEXT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ARCHIVE_ATTRIBUTE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ARCHIVE_FORMAT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ARCHIVE_DESC, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ARCHIVE_PATH, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_ARCHIVE_DESC64, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY0, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY1, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY2, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY3, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY4, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY5, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY6, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY7, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY8, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CATEGORY9, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FREE_CHARGE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_NOCTU, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_BVG, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_UNFALL, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_SAME_OR_NOT, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_RECORD_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RECORD_LENGTH, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_OBJECT_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_OBJECT_END, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_RECORD_END, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_REQ_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_REQ_UID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RECEIVER_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SENDER_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_MEASURE_INFO, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_FEES_SCHEDULE2, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_SUBCATEGORY_MINFO, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PATIENT_INFO, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PATIENT_GENDER, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_TEST_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_OID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_DEVICE_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_STATUS, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_VALUE, GDT_LINE_TYPE.FLOAT},
            { GDT_FIELD_ID.FIELD_TEST_UNIT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_BUDGET_FREE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_SAMPLE_ID, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SAMPLE_INDEX, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_SAMPLE_LABEL, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SAMPLE_SPEC, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_DATE, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_TEST_TIME, GDT_LINE_TYPE.TIME},
            { GDT_FIELD_ID.FIELD_STREAM_UNIT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_STREAM_DATA, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_TEST_TIME2, GDT_LINE_TYPE.TIME},
            { GDT_FIELD_ID.FIELD_NORMAL_VALUE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_NORMAL_VALUE_LO, GDT_LINE_TYPE.FLOAT},
            { GDT_FIELD_ID.FIELD_NORMAL_VALUE_HI, GDT_LINE_TYPE.FLOAT},
            { GDT_FIELD_ID.FIELD_COMMENT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RESULT_TEXT, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_URGENCY, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_INTAKE_MEDI, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PREGNANCY, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_GESTATION_LEN, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_CYCLE_1STDAY, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_RECIPENT_NAME, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RECIPENT_TITLE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RECIPENT_CITY, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_RECIPENT_STREET, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_COMMENTARY_NUM, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_BILLING_TYPE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_PRIV_CHARGE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_PRINCIPAL, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_SIGNATURE, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CREATION_DATE, GDT_LINE_TYPE.DATE},
            { GDT_FIELD_ID.FIELD_COUNTER_URL, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_DESCRIPTION_URL, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_URL, GDT_LINE_TYPE.STR},
            { GDT_FIELD_ID.FIELD_CHAR_TYPE, GDT_LINE_TYPE.NUM},
            { GDT_FIELD_ID.FIELD_GDT_VERSION, GDT_LINE_TYPE.STR},
        };

        /// <summary>
        /// Maps each test ID to a code string spelled the same as the enum member, e.g.
        /// GDT_TEST_ID.LUFU03 to "LUFU03". GetStringOfTest reads it forward, while GetTestId scans
        /// it for the first entry whose value equals the given string. Values must therefore stay
        /// unique and exactly cased for the reverse lookup to find the intended member. A string
        /// with no match, including null, makes GetTestId return the enum's default value rather
        /// than a sentinel. This happens because FirstOrDefault yields a default pair whose Key is
        /// that default.
        /// </summary>
        static Dictionary<GDT_TEST_ID, string> g_tests = new Dictionary<GDT_TEST_ID, string>
        {
            { GDT_TEST_ID.ALLE01, "ALLE01"},
            { GDT_TEST_ID.ALLE02, "ALLE02"},
            { GDT_TEST_ID.ALLE03, "ALLE03"},
            { GDT_TEST_ID.ALLE04, "ALLE04"},
            { GDT_TEST_ID.ALLE05, "ALLE05"},
            { GDT_TEST_ID.ALLE06, "ALLE06"},
            { GDT_TEST_ID.ALLE07, "ALLE07"},
            { GDT_TEST_ID.ALLE08, "ALLE08"},
            { GDT_TEST_ID.ALLE09, "ALLE09"},
            { GDT_TEST_ID.ALLE10, "ALLE10"},
            { GDT_TEST_ID.ALLG00, "ALLG00"},
            { GDT_TEST_ID.APNO00, "APNO00"},
            { GDT_TEST_ID.APNO01, "APNO01"},
            { GDT_TEST_ID.APNO02, "APNO02"},
            { GDT_TEST_ID.AUDI00, "AUDI00"},
            { GDT_TEST_ID.AUDI01, "AUDI01"},
            { GDT_TEST_ID.AUDI02, "AUDI02"},
            { GDT_TEST_ID.BDM00, "BDM00"},
            { GDT_TEST_ID.BDM01, "BDM01"},
            { GDT_TEST_ID.CTG01, "CTG01"},
            { GDT_TEST_ID.DERM01, "DERM01"},
            { GDT_TEST_ID.DICO01, "DICO01"},
            { GDT_TEST_ID.DICO02, "DICO02"},
            { GDT_TEST_ID.EKG00, "EKG00"},
            { GDT_TEST_ID.EKG01, "EKG01"},
            { GDT_TEST_ID.EKG02, "EKG02"},
            { GDT_TEST_ID.EKG03, "EKG03"},
            { GDT_TEST_ID.EKG04, "EKG04"},
            { GDT_TEST_ID.ERGO00, "ERGO00"},
            { GDT_TEST_ID.ERGO01, "ERGO01"},
            { GDT_TEST_ID.ERGO02, "ERGO02"},
            { GDT_TEST_ID.ERGO03, "ERGO03"},
            { GDT_TEST_ID.ERGO04, "ERGO04"},
            { GDT_TEST_ID.ERGO05, "ERGO05"},
            { GDT_TEST_ID.ERGO06, "ERGO06"},
            { GDT_TEST_ID.ERGO07, "ERGO07"},
            { GDT_TEST_ID.ERGO08, "ERGO08"},
            { GDT_TEST_ID.ERGO09, "ERGO09"},
            { GDT_TEST_ID.ERGO10, "ERGO10"},
            { GDT_TEST_ID.ERGO11, "ERGO11"},
            { GDT_TEST_ID.FILE01, "FILE01"},
            { GDT_TEST_ID.HAMA01, "HAMA01"},
            { GDT_TEST_ID.HAMA02, "HAMA02"},
            { GDT_TEST_ID.HAMA03, "HAMA03"},
            { GDT_TEST_ID.HAMA04, "HAMA04"},
            { GDT_TEST_ID.HAMA05, "HAMA05"},
            { GDT_TEST_ID.LUFU00, "LUFU00"},
            { GDT_TEST_ID.LUFU01, "LUFU01"},
            { GDT_TEST_ID.LUFU02, "LUFU02"},
            { GDT_TEST_ID.LUFU03, "LUFU03"},
            { GDT_TEST_ID.LUFU04, "LUFU04"},
            { GDT_TEST_ID.LUFU05, "LUFU05"},
            { GDT_TEST_ID.LUFU06, "LUFU06"},
            { GDT_TEST_ID.LUFU07, "LUFU07"},
            { GDT_TEST_ID.LUFU08, "LUFU08"},
            { GDT_TEST_ID.LUFU09, "LUFU09"},
            { GDT_TEST_ID.LUFU10, "LUFU10"},
            { GDT_TEST_ID.LUFU11, "LUFU11"},
            { GDT_TEST_ID.LUFU12, "LUFU12"},
            { GDT_TEST_ID.LUFU13, "LUFU13"},
            { GDT_TEST_ID.LUFU14, "LUFU14"},
            { GDT_TEST_ID.LUFU15, "LUFU15"},
            { GDT_TEST_ID.LUFU16, "LUFU16"},
            { GDT_TEST_ID.LUFU17, "LUFU17"},
            { GDT_TEST_ID.LUFU18, "LUFU18"},
            { GDT_TEST_ID.LUFU19, "LUFU19"},
            { GDT_TEST_ID.NEUR00, "NEUR00"},
            { GDT_TEST_ID.NEUR01, "NEUR01"},
            { GDT_TEST_ID.NEUR02, "NEUR02"},
            { GDT_TEST_ID.NEUR03, "NEUR03"},
            { GDT_TEST_ID.NEUR04, "NEUR04"},
            { GDT_TEST_ID.NEUR05, "NEUR05"},
            { GDT_TEST_ID.NEUR06, "NEUR06"},
            { GDT_TEST_ID.NEUR07, "NEUR07"},
            { GDT_TEST_ID.NEUR08, "NEUR08"},
            { GDT_TEST_ID.NEUR09, "NEUR09"},
            { GDT_TEST_ID.NEUR10, "NEUR10"},
            { GDT_TEST_ID.NEUR11, "NEUR11"},
            { GDT_TEST_ID.NEUR12, "NEUR12"},
            { GDT_TEST_ID.NULL01, "NULL01"},
            { GDT_TEST_ID.OPTO00, "OPTO00"},
            { GDT_TEST_ID.OPTO01, "OPTO01"},
            { GDT_TEST_ID.OPTO02, "OPTO02"},
            { GDT_TEST_ID.OPTO03, "OPTO03"},
            { GDT_TEST_ID.OPTO04, "OPTO04"},
            { GDT_TEST_ID.OPTO05, "OPTO05"},
            { GDT_TEST_ID.OPTO06, "OPTO06"},
            { GDT_TEST_ID.OPTO07, "OPTO07"},
            { GDT_TEST_ID.OPTO08, "OPTO08"},
            { GDT_TEST_ID.OPTO09, "OPTO09"},
            { GDT_TEST_ID.OPTO10, "OPTO10"},
            { GDT_TEST_ID.OPTO11, "OPTO11"},
            { GDT_TEST_ID.OPTO12, "OPTO12"},
            { GDT_TEST_ID.OPTO13, "OPTO13"},
            { GDT_TEST_ID.OPTO14, "OPTO14"},
            { GDT_TEST_ID.PROV00, "PROV00"},
            { GDT_TEST_ID.PROV01, "PROV01"},
            { GDT_TEST_ID.PROV02, "PROV02"},
            { GDT_TEST_ID.PROV03, "PROV03"},
            { GDT_TEST_ID.PROV04, "PROV04"},
            { GDT_TEST_ID.SCAN01, "SCAN01"},
            { GDT_TEST_ID.SONO00, "SONO00"},
            { GDT_TEST_ID.SONO01, "SONO01"},
            { GDT_TEST_ID.URO00, "URO00"},
            { GDT_TEST_ID.URO01, "URO01"},
            { GDT_TEST_ID.VDDS01, "VDDS01"},
            { GDT_TEST_ID.VIDE01, "VIDE01"},
            { GDT_TEST_ID.VIDE02, "VIDE02"},
            { GDT_TEST_ID.VIDE03, "VIDE03"},
            { GDT_TEST_ID.VIDE04, "VIDE04"},
            { GDT_TEST_ID.VIDE05, "VIDE05"},
            { GDT_TEST_ID.VIDE06, "VIDE06"},
            { GDT_TEST_ID.VIDE20, "VIDE20"},
            { GDT_TEST_ID.XRAY01, "XRAY01"},
        };

        /// <summary>
        /// Pairs each block ID with its English name (Item1) and German name (Item2);
        /// GetStringOfObject picks one by its deutsch flag. Every string here also appears as a key
        /// in g_blockids or g_blockids_deutsch, so a name produced for an ID parses back to the
        /// same ID through GetBlockId. A new block needs an entry in all three tables to keep that
        /// round trip working. OBJ_DIAGNOSIS and OBJ_PATIENT use the same text in both languages.
        /// </summary>
        static Dictionary<GDT_BLOCK_ID, Tuple<string, string>> g_objs = new Dictionary<GDT_BLOCK_ID, Tuple<string, string>>
        {
            { GDT_BLOCK_ID.OBJ_REQUEST    , new Tuple<string, string>("Obj_request","Obj_Anforderung") },
	        { GDT_BLOCK_ID.OBJ_ANNEX  , new Tuple<string, string>("Obj_annex","Obj_Anhang") },
	        { GDT_BLOCK_ID.OBJ_PHYSICIAN  , new Tuple<string, string>("Obj_physician_identification","Obj_Arztidentifikation") },
	        { GDT_BLOCK_ID.OBJ_BASIC_DIAG , new Tuple<string, string>("Obj_basic_diagnostics","Obj_Basisdiagnostikdia") },
	        { GDT_BLOCK_ID.OBJ_PERMT_DIAG , new Tuple<string, string>("Obj_permanent_diagnosis","Obj_Dauerdiagnosis") },
	        { GDT_BLOCK_ID.OBJ_PERMT_MEDICA   , new Tuple<string, string>("Obj_permanent_medication","Obj_Dauermedikament") },
	        { GDT_BLOCK_ID.OBJ_DIAGNOSIS  , new Tuple<string, string>("Obj_Diagnosis","Obj_Diagnosis") },
	        { GDT_BLOCK_ID.OBJ_ADMISSION  , new Tuple<string, string>("Obj_admission","Obj_Einweisung") },
	        { GDT_BLOCK_ID.OBJ_HEADER , new Tuple<string, string>("Obj_header_data","Obj_Kopfdaten") },
            { GDT_BLOCK_ID.OBJ_PATIENT    , new Tuple<string, string>("Obj_Patient","Obj_Patient") },
	        { GDT_BLOCK_ID.OBJ_INVC_RECIPNT   , new Tuple<string, string>("Obj_invoice_recipient","Obj_RgEmpfanger") },
	        { GDT_BLOCK_ID.OBJ_RECORD_END , new Tuple<string, string>("Obj_end_of_record","Obj_Satzende") },
	        { GDT_BLOCK_ID.OBJ_CERTIFICATE    , new Tuple<string, string>("Obj_certificate","Obj_Schein") },
	        { GDT_BLOCK_ID.OBJ_APPOINT_REQ    , new Tuple<string, string>("Obj_appointment_request","Obj_Terminanfrage") },
	        { GDT_BLOCK_ID.OBJ_REFERRAL   , new Tuple<string, string>("Obj_referral","Obj_Ueberweisung") },
	        { GDT_BLOCK_ID.OBJ_INSURANCE_CARD , new Tuple<string, string>("Obj_health-insurance_card","Obj_Versichertenkarte")}
        };

        /// <summary>
        /// Reverses the English names of g_objs, and GetBlockId tries this table before the German
        /// one. Keys are matched with the default string comparer, so case and every character
        /// count. For example, "Obj_patient" or "Obj_Patient " with a trailing space finds nothing
        /// here or in the German table.
        /// </summary>
        static Dictionary<string, GDT_BLOCK_ID> g_blockids = new Dictionary<string, GDT_BLOCK_ID>
        {
            { "Obj_request", GDT_BLOCK_ID.OBJ_REQUEST},
	        { "Obj_annex", GDT_BLOCK_ID.OBJ_ANNEX},
	        { "Obj_physician_identification", GDT_BLOCK_ID.OBJ_PHYSICIAN},
	        { "Obj_basic_diagnostics", GDT_BLOCK_ID.OBJ_BASIC_DIAG},
	        { "Obj_permanent_diagnosis", GDT_BLOCK_ID.OBJ_PERMT_DIAG},
	        { "Obj_permanent_medication", GDT_BLOCK_ID.OBJ_PERMT_MEDICA},
	        { "Obj_Diagnosis", GDT_BLOCK_ID.OBJ_DIAGNOSIS},
	        { "Obj_admission", GDT_BLOCK_ID.OBJ_ADMISSION},
	        { "Obj_header_data", GDT_BLOCK_ID.OBJ_HEADER},
            { "Obj_Patient", GDT_BLOCK_ID.OBJ_PATIENT},
	        { "Obj_invoice_recipient", GDT_BLOCK_ID.OBJ_INVC_RECIPNT},
	        { "Obj_end_of_record", GDT_BLOCK_ID.OBJ_RECORD_END},
	        { "Obj_certificate", GDT_BLOCK_ID.OBJ_CERTIFICATE},
	        { "Obj_appointment_request", GDT_BLOCK_ID.OBJ_APPOINT_REQ},
	        { "Obj_referral", GDT_BLOCK_ID.OBJ_REFERRAL},
	        { "Obj_health-insurance_card", GDT_BLOCK_ID.OBJ_INSURANCE_CARD},
        };

        /// <summary>
        /// Reverses the German names of g_objs and is consulted only after the English table
        /// misses. "Obj_Diagnosis" and "Obj_Patient" are keys both here and in g_blockids. Both map
        /// to the same block ID in each table, so for those names it makes no difference which
        /// table answers.
        /// </summary>
        static Dictionary<string, GDT_BLOCK_ID> g_blockids_deutsch = new Dictionary<string, GDT_BLOCK_ID>
        {
            { "Obj_Anforderung", GDT_BLOCK_ID.OBJ_REQUEST},
	        { "Obj_Anhang", GDT_BLOCK_ID.OBJ_ANNEX},
	        { "Obj_Arztidentifikation", GDT_BLOCK_ID.OBJ_PHYSICIAN},
	        { "Obj_Basisdiagnostikdia", GDT_BLOCK_ID.OBJ_BASIC_DIAG},
	        { "Obj_Dauerdiagnosis", GDT_BLOCK_ID.OBJ_PERMT_DIAG},
	        { "Obj_Dauermedikament", GDT_BLOCK_ID.OBJ_PERMT_MEDICA},
	        { "Obj_Diagnosis", GDT_BLOCK_ID.OBJ_DIAGNOSIS},
	        { "Obj_Einweisung", GDT_BLOCK_ID.OBJ_ADMISSION},
	        { "Obj_Kopfdaten", GDT_BLOCK_ID.OBJ_HEADER},
            { "Obj_Patient", GDT_BLOCK_ID.OBJ_PATIENT},
	        { "Obj_RgEmpfanger", GDT_BLOCK_ID.OBJ_INVC_RECIPNT},
	        { "Obj_Satzende", GDT_BLOCK_ID.OBJ_RECORD_END},
	        { "Obj_Schein", GDT_BLOCK_ID.OBJ_CERTIFICATE},
	        { "Obj_Terminanfrage", GDT_BLOCK_ID.OBJ_APPOINT_REQ},
	        { "Obj_Ueberweisung", GDT_BLOCK_ID.OBJ_REFERRAL},
	        { "Obj_Versichertenkarte", GDT_BLOCK_ID.OBJ_INSURANCE_CARD},
        };

        /// <summary>
        /// Get field value type
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static GDT_LINE_TYPE GetTypeOfField(GDT_FIELD_ID id)
        {
            // Checking membership first keeps the indexer below from throwing
            // KeyNotFoundException. A field ID absent from g_fields, such as a value cast from an
            // integer that no entry lists, is reported as UNKNOWN, so the caller can decide how to
            // treat a field of unknown type.
            if (!g_fields.ContainsKey(id))
                return GDT_LINE_TYPE.UNKNOWN;
            // Returns the listed type, e.g. FIELD_BIRTH_DATE gives DATE, FIELD_GENDER gives NUM
            // and FIELD_TEST_VALUE gives FLOAT. The key is looked up twice, once by ContainsKey
            // and once by the indexer. Both read the same table, which nothing changes after
            // initialization, so the indexer always finds the key the check just confirmed.
            return g_fields[id];
        }

        /// <summary>
        /// Convert Gdt test enum to string
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetStringOfTest(GDT_TEST_ID id)
        {
            // A test ID with no g_tests entry returns null rather than throwing, so a caller that
            // writes or compares the code must test for null first. The ContainsKey check keeps
            // the indexer below from raising KeyNotFoundException.
            if (!g_tests.ContainsKey(id))
                return null;
            // Returns the stored text, which for every entry equals the enum member's name, e.g.
            // GDT_TEST_ID.EKG01 gives "EKG01". Passing that text back to GetTestId finds the same
            // entry and returns EKG01, so the two methods round-trip for every listed test.
            return g_tests[id];
        }

        /// <summary>
        /// Convert a string into Gdt test Enum
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static GDT_TEST_ID GetTestId(string str) =>
            g_tests.FirstOrDefault(x => x.Value == str).Key;

        /// <summary>
        /// Convert Gdt object enum to string
        /// </summary>
        /// <param name="id"></param>
        /// <param name="deutsch">German or English</param>
        /// <returns></returns>
        public static string GetStringOfObject(GDT_BLOCK_ID id, bool deutsch = false)
        {
            // An ID without a g_objs entry gives null in either language, because this check runs
            // before the flag is read. OBJ_UNKNOWN, which GetBlockId returns for unrecognised
            // names, is one such ID.
            if (!g_objs.ContainsKey(id))
                return null;
            // The flag selects the tuple slot: deutsch true returns Item2, and false, the default,
            // returns Item1. For OBJ_HEADER that gives "Obj_Kopfdaten" or "Obj_header_data". For
            // OBJ_PATIENT both calls give "Obj_Patient".
            if (deutsch)
                return g_objs[id].Item2;
            else
                return g_objs[id].Item1;
        }

        /// <summary>
        /// Get Object Enum from string
        /// </summary>
        /// <param name="obj">obj's name</param>
        /// <returns></returns>
        public static GDT_BLOCK_ID GetBlockId(string obj)
        {
            // Tries the English table first, then the German one, and falls back to OBJ_UNKNOWN,
            // so a name in either language is accepted without a flag. For example, "Obj_Schein"
            // misses g_blockids, hits g_blockids_deutsch and returns OBJ_CERTIFICATE, while
            // "Obj_schein" matches neither and returns OBJ_UNKNOWN. The name must match exactly,
            // with no trimming or case folding. A null name is not mapped to OBJ_UNKNOWN, because
            // Dictionary.ContainsKey throws ArgumentNullException for it.
            if (g_blockids.ContainsKey(obj))
                return g_blockids[obj];
            else if (g_blockids_deutsch.ContainsKey(obj))
                return g_blockids_deutsch[obj];
            else
                return GDT_BLOCK_ID.OBJ_UNKNOWN;
        }
    }
}
