/*
 * Holds the translated interface texts as raw-string constants in three row shapes. The
 * per-language blocks use "English|||translation" lines. The feature blocks use
 * "language|||English|||translation" lines. The compact blocks put one English text first,
 * followed by nine translations. Each nested class wraps one compact block and merges it, through
 * MergeCompactRows, into whatever dictionary its Merge receives.
 */
using System.Collections.Generic;

namespace FreeVideoConverter.Services;

public sealed record LanguageOption(string Code, string DisplayName, string CultureName);

// The catalogs, in the row forms that Parse, MergeFeatureRows and MergeCompactRows read.
public sealed partial class LocalizationService
{
    /// <summary>
    /// An outer key mapped to an inner text-to-text dictionary, the same shape the nested Merge
    /// methods take.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _translations;
    private readonly HashSet<string> _knownEnglishTexts;

    /// <summary>
    /// Simplified Chinese, one line per text. All nine per-language blocks list the same thirteen
    /// English texts in the same order, and each translation keeps the English placeholders, e.g.
    /// {0} file(s) becomes {0} 个文件.
    /// </summary>
    private const string ZhCn = """
Video converter|||视频转换器
Add files|||添加文件
Add folder|||添加文件夹
Preset|||预设
Browse presets|||浏览预设
Output folder|||输出文件夹
Cancel|||取消
Ready — add files to begin|||就绪 — 添加文件以开始
Ready|||就绪
{0} file(s)|||{0} 个文件
Convert|||转换
Media files|||媒体文件
All files|||所有文件
""";

    /// <summary>
    /// Traditional Chinese, line for line with ZhCn.
    /// </summary>
    private const string ZhTw = """
Video converter|||影片轉換器
Add files|||新增檔案
Add folder|||新增資料夾
Preset|||預設
Browse presets|||瀏覽預設
Output folder|||輸出資料夾
Cancel|||取消
Ready — add files to begin|||就緒 — 新增檔案以開始
Ready|||就緒
{0} file(s)|||{0} 個檔案
Convert|||轉換
Media files|||媒體檔案
All files|||所有檔案
""";

    /// <summary>
    /// Spanish; the English side is the same in every block, down to the em dash in the Ready line.
    /// </summary>
    private const string Es = """
Video converter|||Conversor de vídeo
Add files|||Añadir archivos
Add folder|||Añadir carpeta
Preset|||Preajuste
Browse presets|||Ver preajustes
Output folder|||Carpeta de salida
Cancel|||Cancelar
Ready — add files to begin|||Listo — añada archivos para empezar
Ready|||Listo
{0} file(s)|||{0} archivo(s)
Convert|||Convertir
Media files|||Archivos multimedia
All files|||Todos los archivos
""";

    /// <summary>
    /// Brazilian Portuguese, with the same thirteen English texts.
    /// </summary>
    private const string PtBr = """
Video converter|||Conversor de vídeo
Add files|||Adicionar arquivos
Add folder|||Adicionar pasta
Preset|||Predefinição
Browse presets|||Ver predefinições
Output folder|||Pasta de saída
Cancel|||Cancelar
Ready — add files to begin|||Pronto — adicione arquivos para começar
Ready|||Pronto
{0} file(s)|||{0} arquivo(s)
Convert|||Converter
Media files|||Arquivos de mídia
All files|||Todos os arquivos
""";

    /// <summary>
    /// German, which keeps the {0} placeholder in front as the English does.
    /// </summary>
    private const string De = """
Video converter|||Videokonverter
Add files|||Dateien hinzufügen
Add folder|||Ordner hinzufügen
Preset|||Voreinstellung
Browse presets|||Voreinstellungen durchsuchen
Output folder|||Ausgabeordner
Cancel|||Abbrechen
Ready — add files to begin|||Bereit — Dateien hinzufügen, um zu beginnen
Ready|||Bereit
{0} file(s)|||{0} Datei(en)
Convert|||Konvertieren
Media files|||Mediendateien
All files|||Alle Dateien
""";

    /// <summary>
    /// French, with the same rows in the same order.
    /// </summary>
    private const string Fr = """
Video converter|||Convertisseur vidéo
Add files|||Ajouter des fichiers
Add folder|||Ajouter un dossier
Preset|||Préréglage
Browse presets|||Parcourir les préréglages
Output folder|||Dossier de sortie
Cancel|||Annuler
Ready — add files to begin|||Prêt — ajoutez des fichiers pour commencer
Ready|||Prêt
{0} file(s)|||{0} fichier(s)
Convert|||Convertir
Media files|||Fichiers multimédias
All files|||Tous les fichiers
""";

    /// <summary>
    /// Japanese, with the same rows in the same order.
    /// </summary>
    private const string Ja = """
Video converter|||動画変換
Add files|||ファイルを追加
Add folder|||フォルダーを追加
Preset|||プリセット
Browse presets|||プリセットを表示
Output folder|||出力フォルダー
Cancel|||キャンセル
Ready — add files to begin|||準備完了 — ファイルを追加して開始
Ready|||準備完了
{0} file(s)|||{0} 個のファイル
Convert|||変換
Media files|||メディアファイル
All files|||すべてのファイル
""";

    /// <summary>
    /// Korean places {0} inside the phrase (파일 {0}개); the position is free as long as the
    /// placeholder remains.
    /// </summary>
    private const string Ko = """
Video converter|||동영상 변환기
Add files|||파일 추가
Add folder|||폴더 추가
Preset|||프리셋
Browse presets|||프리셋 찾아보기
Output folder|||출력 폴더
Cancel|||취소
Ready — add files to begin|||준비됨 — 파일을 추가하여 시작
Ready|||준비됨
{0} file(s)|||파일 {0}개
Convert|||변환
Media files|||미디어 파일
All files|||모든 파일
""";

    /// <summary>
    /// Russian moves {0} to the end, as in Файлов: {0}.
    /// </summary>
    private const string Ru = """
Video converter|||Видеоконвертер
Add files|||Добавить файлы
Add folder|||Добавить папку
Preset|||Предустановка
Browse presets|||Обзор предустановок
Output folder|||Папка вывода
Cancel|||Отмена
Ready — add files to begin|||Готово — добавьте файлы, чтобы начать
Ready|||Готово
{0} file(s)|||Файлов: {0}
Convert|||Конвертировать
Media files|||Медиафайлы
All files|||Все файлы
""";

    // Features this program does not show have no rows.
    private const string CropRows = "", CropAspectRows = "", AttributionRows = "", ProjectSafetyRows = "", SubtitleMediaRows = "";

    /// <summary>
    /// One line per language and text, in the form code|||English|||translation; the codes cover
    /// the same nine languages as the per-language blocks, zh-CN through ru.
    /// </summary>
    private const string ReliabilityRows = """
zh-CN|||Retry failed|||重试失败项
zh-TW|||Retry failed|||重試失敗項目
es|||Retry failed|||Reintentar fallidos
pt-BR|||Retry failed|||Repetir falhas
de|||Retry failed|||Fehlgeschlagene wiederholen
fr|||Retry failed|||Réessayer les échecs
ja|||Retry failed|||失敗を再試行
ko|||Retry failed|||실패 항목 재시도
ru|||Retry failed|||Повторить неудачные
""";

    /// <summary>
    /// Same shape, grouped by English text: each text has nine consecutive lines, one per language
    /// code.
    /// </summary>
    private const string AccessibilityRows = """
zh-CN|||Previous formats|||上一页格式
zh-TW|||Previous formats|||上一頁格式
es|||Previous formats|||Formatos anteriores
pt-BR|||Previous formats|||Formatos anteriores
de|||Previous formats|||Vorherige Formate
fr|||Previous formats|||Formats précédents
ja|||Previous formats|||前の形式
ko|||Previous formats|||이전 형식
ru|||Previous formats|||Предыдущие форматы
zh-CN|||Next formats|||下一页格式
zh-TW|||Next formats|||下一頁格式
es|||Next formats|||Formatos siguientes
pt-BR|||Next formats|||Próximos formatos
de|||Next formats|||Nächste Formate
fr|||Next formats|||Formats suivants
ja|||Next formats|||次の形式
ko|||Next formats|||다음 형식
ru|||Next formats|||Следующие форматы
""";

    /// <summary>
    /// Compact shape: the English text first, then nine translations in the column order zh-CN,
    /// zh-TW, es, pt-BR, de, fr, ja, ko, ru, as the text of each column shows.
    /// </summary>
    private const string TrackRows = """
Keep all tracks|||保留所有轨道|||保留所有軌道|||Conservar todas las pistas|||Manter todas as faixas|||Alle Spuren behalten|||Conserver toutes les pistes|||すべてのトラックを保持|||모든 트랙 유지|||Сохранить все дорожки
""";

    /// <summary>
    /// Same ten-column form as TrackRows, one line per English text.
    /// </summary>
    private const string ProductivityRows = """
Join into one file|||合并为一个文件|||合併為一個檔案|||Unir en un archivo|||Unir em um arquivo|||Zu einer Datei zusammenfügen|||Fusionner en un fichier|||1つのファイルに結合|||하나의 파일로 합치기|||Объединить в один файл
Join & convert|||合并并转换|||合併並轉換|||Unir y convertir|||Unir e converter|||Zusammenfügen & konvertieren|||Fusionner et convertir|||結合して変換|||합쳐서 변환|||Объединить и конвертировать
One output in queue order|||按队列顺序输出一个文件|||依佇列順序輸出一個檔案|||Una salida en el orden de la cola|||Uma saída na ordem da fila|||Eine Ausgabe in Warteschlangenreihenfolge|||Une sortie dans l'ordre de la file|||キューの順に1つの出力|||대기열 순서대로 하나의 출력|||Один файл в порядке очереди
Off — separate outputs|||关 — 分别输出|||關 — 分別輸出|||Desactivado — salidas separadas|||Desativado — saídas separadas|||Aus — getrennte Ausgaben|||Désactivé — sorties séparées|||オフ — 個別に出力|||끔 — 개별 출력|||Выкл. — отдельные файлы
Add at least 2 files|||至少添加 2 个文件|||至少新增 2 個檔案|||Añada al menos 2 archivos|||Adicione pelo menos 2 arquivos|||Mindestens 2 Dateien hinzufügen|||Ajoutez au moins 2 fichiers|||2つ以上のファイルを追加|||파일을 2개 이상 추가|||Добавьте не менее 2 файлов
Preview sample|||预览样片|||預覽樣本|||Vista previa|||Prévia de amostra|||Vorschau-Probe|||Aperçu d'échantillon|||サンプルをプレビュー|||샘플 미리 보기|||Предпросмотр фрагмента
Pause queue|||暂停队列|||暫停佇列|||Pausar cola|||Pausar fila|||Warteschlange anhalten|||Suspendre la file|||キューを一時停止|||대기열 일시 중지|||Приостановить очередь
""";

    /// <summary>
    /// Wraps one compact block so a single Merge call adds its rows to the shared dictionary;
    /// EncodingTranslations and OnlineFeatureTranslations follow the same pattern.
    /// </summary>
    private static class SharedVideoTranslations
    {
        public static void Merge(Dictionary<string, Dictionary<string, string>> translations) =>
            MergeCompactRows(translations, Rows);

        private const string Rows = """
Resolution|||分辨率|||解析度|||Resolución|||Resolução|||Auflösung|||Résolution|||解像度|||해상도|||Разрешение
Same as source|||与源相同|||與來源相同|||Igual que el origen|||Igual à origem|||Wie Quelle|||Identique à la source|||ソースと同じ|||원본과 동일|||Как в исходном
Frame rate|||帧率|||影格速率|||Velocidad de fotogramas|||Taxa de quadros|||Bildrate|||Fréquence d'images|||フレームレート|||프레임 속도|||Частота кадров
Tone-map to SDR|||色调映射为 SDR|||色調對應為 SDR|||Mapear tonos a SDR|||Mapear tons para SDR|||Tone-Mapping nach SDR|||Mappage tonal vers SDR|||SDR にトーンマップ|||SDR로 톤 매핑|||Тональная компрессия в SDR
Keep HDR|||保留 HDR|||保留 HDR|||Mantener HDR|||Manter HDR|||HDR beibehalten|||Conserver le HDR|||HDR を維持|||HDR 유지|||Сохранить HDR
Hardware acceleration|||硬件加速|||硬體加速|||Aceleración por hardware|||Aceleração por hardware|||Hardwarebeschleunigung|||Accélération matérielle|||ハードウェアアクセラレーション|||하드웨어 가속|||Аппаратное ускорение
Keep metadata|||保留元数据|||保留中繼資料|||Conservar metadatos|||Manter metadados|||Metadaten behalten|||Conserver les métadonnées|||メタデータを保持|||메타데이터 유지|||Сохранить метаданные
""";
    }

    private static class EncodingTranslations
    {
        public static void Merge(Dictionary<string, Dictionary<string, string>> translations) =>
            MergeCompactRows(translations, Rows);

        /// <summary>
        /// The first four English texts are the MediaStatus member names that MediaItem.StatusText
        /// looks up, and each translation of the summary row keeps {0}, {1} and {2}.
        /// </summary>
        private const string Rows = """
Queued|||排队中|||佇列中|||En cola|||Na fila|||In Warteschlange|||En attente|||待機中|||대기 중|||В очереди
Converting|||正在转换|||正在轉換|||Convirtiendo|||Convertendo|||Wird konvertiert|||Conversion|||変換中|||변환 중|||Конвертация
Done|||完成|||完成|||Hecho|||Concluído|||Fertig|||Terminé|||完了|||완료|||Завершено
Failed|||失败|||失敗|||Error|||Falhou|||Fehlgeschlagen|||Échec|||失敗|||실패|||Ошибка
{0} done, {1} failed{2}|||完成 {0} 个，失败 {1} 个{2}|||完成 {0} 個，失敗 {1} 個{2}|||{0} hechos, {1} con error{2}|||{0} concluídos, {1} com falha{2}|||{0} fertig, {1} fehlgeschlagen{2}|||{0} terminé(s), {1} en échec{2}|||完了 {0} 件、失敗 {1} 件{2}|||완료 {0}개, 실패 {1}개{2}|||Готово: {0}, ошибок: {1}{2}
Converting {0}: {1}% — {2} left|||正在转换 {0}：{1}% — 剩余 {2}|||正在轉換 {0}：{1}% — 剩餘 {2}|||Convirtiendo {0}: {1}% — quedan {2}|||Convertendo {0}: {1}% — faltam {2}|||{0} wird konvertiert: {1} % — noch {2}|||Conversion de {0} : {1} % — reste {2}|||{0} を変換中: {1}% — 残り {2}|||{0} 변환 중: {1}% — {2} 남음|||Конвертация {0}: {1}% — осталось {2}
""";
    }

    private static class OnlineFeatureTranslations
    {
        public static void Merge(Dictionary<string, Dictionary<string, string>> translations) =>
            MergeCompactRows(translations, Rows);

        /// <summary>
        /// Each translation keeps the single {0} placeholder of the English text.
        /// </summary>
        private const string Rows = """
A newer ffmpeg, {0}, is out. Open its download page?|||新版 ffmpeg {0} 已发布。打开下载页面？|||新版 ffmpeg {0} 已發布。開啟下載頁面？|||Hay un ffmpeg más reciente, {0}. ¿Abrir su página de descarga?|||Há um ffmpeg mais novo, {0}. Abrir a página de download?|||Ein neueres ffmpeg, {0}, ist erschienen. Downloadseite öffnen?|||Un ffmpeg plus récent, {0}, est sorti. Ouvrir sa page de téléchargement ?|||新しい ffmpeg {0} が出ています。ダウンロードページを開きますか？|||새 ffmpeg {0}이(가) 나왔습니다. 다운로드 페이지를 열까요?|||Вышел новый ffmpeg {0}. Открыть страницу загрузки?
Update available|||有可用更新|||有可用更新|||Actualización disponible|||Atualização disponível|||Update verfügbar|||Mise à jour disponible|||更新があります|||업데이트 사용 가능|||Доступно обновление
""";
    }
}
