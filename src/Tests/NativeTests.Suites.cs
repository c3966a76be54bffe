/*
 * The self-test suites that App.OnStartup starts and that no other piece holds, each one running,
 * in order, the scenario methods of the other pieces that belong to its release or feature, and
 * reporting under its own name. Their fixtures are made here; the scenarios themselves live in the
 * pieces. After them come the suites that pieces 4 and 5 held, which cannot build, and the job
 * runner the release 028 checks use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AIExplorer.Core;
using AIExplorer.Interop;
using AIExplorer.Services;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    /// <summary>
    /// --self-test: the checks that need no window, on the services of the test profile.
    /// </summary>
    public static async Task RunAsync(AppServices s)
    {
        results.Clear();
        try
        {
            await Check("확인 단계 취소·변조·원본 변경 때 결과 미공개와 재시도", () => VerifyCanceledOperationNeverPublishesAsync(s));
            await Check("문서 캐시 읽기·상태 조회가 쓰기 작업에 막히지 않음", () => VerifyFileMetadataUsesNormalStateAsync(s));
            await Check("같은 위치 폴더 복사 번호·반복 복사·되돌리기", () => VerifySameFolderDirectoryCopyAsync(s));
            await Check("복사 충돌 건너뛰기·교체 되돌리기·폴더와 같은 이름", () => VerifyCopyConflictsAsync(s));
            await VerifyParallelFilesAsync(s, Folder(Work(s), "parallel"));
            await RunUpdate023CoreAsync(s, Folder(Work(s), "update023"));
            await RunFavoriteBindingTestsAsync(s);
            await Check("모니터 작업 영역 최대화 경계와 배율 여백", NavigationRecoverySingleFlightCheckpointMatrixAndRealtimeQuery);
            await Check("큰 폴더 순차 목록과 분류 유지", MetadataListingRenameDetailsConfigurationAndUndo);
            await Check("AI 자동 정리 이름만 전송·보호본·적용 되돌리기·잘못된 경로 거부", AiOrganizationPlansBodyFreeAppliesUndoAndRejectsBadConnector);
        }
        finally { Report(s, "self"); }
    }

    /// <summary>
    /// Runs the kanban board checks against one fixture folder. The folder holds a text file and
    /// two images, one wide (800×500) and one tall (300×600), and every board step receives the
    /// same paths; the image flow before them makes its own files and profile.
    /// </summary>
    public static async Task RunTodo213Async(MainWindow window, AppServices services)
    {
        results.Clear(); await window.WhenReady;
        // The preview pane is turned off before the fixtures are created and before any step runs.
        window.SetPreview(false);
        string root = Path.Combine(Work(services), "todo213"); Directory.CreateDirectory(root);
        string image = Path.Combine(root, "landscape.png"), secondImage = Path.Combine(root, "portrait.png"),
            related = Path.Combine(root, "related.txt");
        File.WriteAllText(related, "related file");
        CaptureService.Save(ColorImage(800, 500, Color.FromRgb(16, 139, 128)), root, "landscape", "png", false);
        CaptureService.Save(ColorImage(300, 600, Color.FromRgb(47, 96, 165)), root, "portrait", "png", false);
        try
        {
            await Check("상태·중요도 동시 변경과 재열기·백업 복원·이미지 비율 유지·맞춤·늦은 로드 차단·손상 이미지 안내",
                () => TodoImagesFlowAsync(window, services));
            // The service is created only after the image flow, which keeps to a profile of its
            // own, and it is shared by the card, drop and editor steps that follow.
            var service = new TodoService(services.Store);
            // Seeding returns the planned card's id, which the drop, edit and cancel steps take.
            string id = "";
            await Check("상태별 칸반 카드와 중요도 색상·텍스트·선택 상세",
                async () => id = await TodoPanelFlowAsync(window, services, service, related, image, secondImage));
            await Check("카드 드롭 상태 변경·다른 프로필 데이터 거부",
                () => TodoPanelDropAsync(window.PrimaryPane.TodoView!, services, service, id));
            await Check("할 일 편집에서 이미지 추가·미리보기·저장·관련 파일 유지",
                () => TodoPanelEditAsync(window.PrimaryPane.TodoView!, services, service, id, image, secondImage, related));
            await Check("편집 취소와 이미지 첨부 해제는 원본 파일을 삭제하지 않음",
                () => TodoPanelCancelAndDetachAsync(window.PrimaryPane.TodoView!, service, id, image, secondImage, related));
            // A step can pass while the window still records an internal error, so `LastError` is
            // checked once more at the end.
            Assert(window.LastError is null, "칸반 UI 예외: " + window.LastError);
        }
        finally { Report(services, "todo213"); }
    }

    public static async Task RunMergeAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "merge213");
        try
        {
            await Check("충돌 선택 창의 파일·폴더 선택과 닫기 취소", () => DialogGeometryAsync(w, s));
            await Check("파일 덮어쓰기 되돌리기로 이전 파일과 분류 복원", () => ReplaceFileAsync(root, s));
            await Check("폴더 합치기·충돌 파일 모두 보관·추가분만 되돌리기", () => MergeKeepAsync(root, s));
            await Check("폴더 합치기·같은 파일 교체·되돌리기", () => MergeReplaceAsync(root, s));
            await Check("파일 건너뛰기와 폴더 합치기 독립 적용", () => MergeSkipAsync(root, s));
            await Check("이동 합치기와 원본 트리 재생성 되돌리기", () => MoveMergeAsync(root, s));
            await Check("건너뛴 이동 원본의 잘라내기 대기 유지", () => MoveSkipAsync(root, s));
            await Check("공개 전 취소·변조는 이전 파일 보존", () => PreTransferFailureAsync(root, s));
            await Check("중단된 합치기에서 완료 항목만 되돌리기", () => PartialCancellationAsync(root, s));
            await Check("잠긴 대상 충돌은 원본과 대상 보존", () => LockedConflictAsync(root, s));
            Assert(w.LastError == null, "합치기 중 UI 예외: " + w.LastError);
        }
        finally { Report(s, "merge213"); }
    }

    public static async Task RunMaximizeAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        try
        {
            await Check("모니터마다 최대화 프레임·내용이 작업 영역 안·복원 위치 유지", () => RunMaximizeAcrossMonitorsAsync(w, s, MaximizeBounds211.Monitors()));
            Assert(w.LastError == null, "최대화 중 UI 예외: " + w.LastError);
        }
        finally { Report(s, "maximize211"); }
    }

    /// <summary>
    /// The selection folder holds a.txt and b.md, the files the clipboard check cuts.
    /// </summary>
    public static async Task RunRelease211Async(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "release211");
        var c = new ReleaseSelectionChecks { folder = Folder(root, "selection"), releaseContext = new ReleaseCheckContext { w = w, s = s, root = root } };
        WriteInDirectory(c.folder, "a.txt", "1234"); WriteInDirectory(c.folder, "b.md", "5678");
        await w.NavigateAsync(c.folder, w.PrimaryPane, true, true);
        try
        {
            await Check("사용자 DB에서 검색 DB 분리와 사용자 정보 보존", () => MigrationAndBackupAssert(root));
            await Check("검색 데이터 없는 작은 백업과 기존 백업 축소", () => BackupCompactionAssert(root));
            await Check("잠긴 준비 폴더도 완성된 백업만 게시", () => PublishAssert(root));
            await Check("두 저장소의 할 일 동시 저장·완료·삭제와 백업", () => TodoAssert(root));
            await Check("AI 연결 상태·모델 목록·출처 대조·결과 보존·중복 요청 방지", () => AiFailureAndValidationAssert(root));
            await Check("잘라내기 대기 흐림·이동한 파일 제외·새 클립보드 보호", c.VerifyClipboardCutAsync);
            await Check("AI 연결·제외 경로 설정·작은 화면 스크롤·탐색기 안 할 일", c.VerifySettingsAndTodoAsync);
            await Check("AI 작업 별도 창과 미리보기 탭의 같은 작업 화면", c.VerifyAiWorkEntryAsync);
            await Check("AI 대화의 로컬 파일 검색 답변 누적", c.VerifyAiConversationAsync);
            await Check("대화 검색 중지는 취소로 표시", c.VerifySearchCancellationAsync);
            await Check("선택한 하위 폴더로 AI 정리 검토 창 열기", c.VerifyOrganizationReviewAsync);
            Assert(w.LastError == null, "release211 UI 예외: " + w.LastError);
        }
        finally { Report(s, "release211"); }
    }

    public static async Task RunRenameIntegrityUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        var c = new FolderRenameTestDependencies { root = Folder(Work(s), "rename-integrity029"), pane = w.PrimaryPane, w = w, s = s };
        try
        {
            await Check("잠긴 폴더 이름 변경은 복사 대체 없이 오류·원본 유지", c.ExclusiveFolderRenameReplacesPanesAtomicallyAsync);
            await Check("빈 폴더 이름 변경·분류와 즐겨찾기 이동", c.EmptyFolderRenameMovesExactlyOnceAndPreservesMetadataAsync);
            await Check("내용 있는 폴더 이름 변경·identity·하위 분류 유지", c.RepresentativeFolderRenamePreservesContentAndClassificationAsync);
            await Check("편집 취소는 폴더를 만들거나 다시 편집하지 않음", c.FinishEscapeRenameDoesNotReenterOrCreateFolderAsync);
            await Check("작업 취소 때 원래 폴더 보존", c.CancelledFolderRenamePreservesOriginalAsync);
            await Check("대소문자만 바꾼 이름 변경과 되돌리기", c.CaseOnlyFolderRenamePreservesMetadataAndRoundTripsAsync);
            await Check("실패한 되돌리기는 이름과 이력 유지·잠금 해제 뒤 복원", c.FailedFolderRenameUndoRetainsOriginalAndHistoryAsync);
            await Check("알림 실패에도 완료된 이름 변경과 분류 보존", c.NotificationFailureDoesNotReportPartialRenameAsFailureAsync);
        }
        finally { Report(s, "rename-integrity"); }
    }

    /// <summary>
    /// The PDF checks share one viewer in its own owned window over a five-page fixture, so each
    /// starts where the one before left the page and zoom.
    /// </summary>
    public static async Task RunRelease028Async(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        var c = new MenuAndJobChecks { w = w, s = s };
        string pdf = PdfScrollFixture(Work(s), "wheel028.pdf", 5);
        var view = new NativePdfView();
        var host = new Window { Owner = w, Title = "PDF 휠 검증", Width = 900, Height = 650, Content = view };
        try
        {
            await Check("ChatGPT 등록 대기 상태의 재시도·새 워크스페이스", () => VerifyChatGptPendingRegistrationDialogAsync(w, s));
            await Check("ChatGPT 연결 카드의 계정과 동작", () => VerifyChatGptConnectedCardAsync(w, s));
            await Check("작업환경 카드 검색·이름만 변경", () => VerifyWorkspacePickerCardsAsync(w, s));
            await Check("좁은 작업환경 창 배치·이전 항목 삭제", () => VerifyWorkspacePickerNarrowWindowAsync(w, s));
            await Check("선택 도형 색·굵기 변경과 실행 취소", () => VerifyCaptureSelectedMarkStyleAsync(w, s));
            await Check("형광펜 굵기와 작은 글자 크기", () => VerifyCaptureHighlightAndTextWidthAsync(w, s));
            await Check("같은 폴더 붙여넣기 새 이름·분류 유지", () => VerifySameFolderFileCopyAsync(w, s));
            await Check("폴더 바로가기는 앱 안에서 이동", () => VerifyFolderShortcutAsync(w, s));
            await Check("파일 바로가기 열기·깨진 대상·순환 차단", () => VerifyFileShortcutAsync(w, s));
            await Check("늦은 바로가기 결과는 화면을 옮기지 않음", () => VerifyPendingShortcutAsync(w, s));
            await Check("연결 프로그램·공유·Windows 확장 메뉴", c.OpenWithMenuAsync);
            await Check("추천 앱 목록과 PIDL 파싱", c.NativeMenuProbeAsync);
            await Check("도구 모음 배치·기능별 색", c.CommandBarLayoutAsync);
            await Check("목록 행 텍스트 세로 중앙", c.RowCenteringAsync);
            await Check("작업 진행 팝업·상태 표시줄 다시 열기", c.JobProgressPopupAsync);
            await Check("여러 작업의 진행 막대·취소 상태", c.StackedJobsStatusAsync);
            await Check("영구 삭제 검증 모드 차단과 전용 호출", c.PermanentDeleteGuardAsync);
            await Check("공유 패키지와 상단 공유 버튼", c.ShareAsync);
            await Check("큰 색인 중에도 복사·잘라내기 완료와 팝업 종료", () => VerifyBackgroundIndexingDoesNotBlockForegroundFilesAsync(s, w));
            host.Show();
            await Check("PDF 페이지 안 스크롤과 경계 휠 전환", () => VerifyPdfWheelNavigationAndRenderAsync(view, pdf));
            await Check("두 쪽 보기 휠 이동과 문서 범위", () => VerifyPdfSpreadWheelNavigationAsync(view));
            await Check("수정키 휠 무시·배율·회전 유지·전체 화면", () => VerifyPdfWheelKeepsViewStateAsync(view, pdf, w));
            await Check("키보드 페이지 이동", () => VerifyPdfKeyboardPageNavigationAsync(view));
            await Check("압축·해제 아이콘과 화면 저장", () => VerifyIntegratedArchiveIconsAsync(s, w, host));
            Assert(w.LastError == null, "release028 UI 예외: " + w.LastError);
        }
        finally { host.Close(); Report(s, "release028"); }
    }

    public static async Task RunCaptureClipboardUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        var c = new CaptureClipboardChecks { root = Work(s), w = w };
        try
        {
            await Check("캡처 이미지가 미리보기 전에 복사되고 취소 후에도 유지", c.ClipboardKeptAfterPreviewCancelAsync);
            await Check("미리보기 없는 캡처도 즉시 클립보드 복사 후 저장", c.ClipboardWithoutPreviewAsync);
            await Check("편집 결과 저장 시 클립보드를 최신 이미지로 갱신", c.ClipboardTakesEditedImageAsync);
        }
        finally { Report(s, "capture-clipboard"); }
    }

    /// <summary>
    /// The file-opening checks of NativeTests.ViewerLaunch, in the order of the other app's suite that
    /// NativeTests.FileOpening holds. They share one folder and a two-page PDF, which the conversion checks
    /// resolve to and the prepared-viewer check shows; each check clears its own overrides and
    /// closes its own viewer windows.
    /// </summary>
    public static async Task RunFileOpeningUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "open025"), pdf = PdfScrollFixture(root, "sample.pdf", 2);
        try
        {
            await Check("한글 변환 대기 중 전용 창 즉시 표시·UI 응답·중복 열기 억제", () => ConversionShowsLoadingWindow(w, s, root, pdf));
            await Check("변환 중 전용 창 닫기로 대기·변환 취소", () => ClosingCancelsConversion(w, s, root, pdf));
            await Check("기본 앱 열기 STA 작업·UI 응답·중복 실행 억제·대기 창", () => AssociatedLaunchOnSeparateSta(w, s, root));
            await Check("준비된 PDF 페이지·배율 재사용·사이드바 유지", () => PreparedViewerKeepsState(w, s, pdf));
            await Check("잠긴 미지원 형식은 본문을 읽지 않고 열람 기록 없음", () => LockedUnsupportedPreview(w, s, root));
            await Check("목록 갱신 전 한글 원본 변경 시 새 미리보기 캐시 사용", () => ChangedSourceUsesFreshCache(w, s, root));
            await Check("같은 크기·수정시각으로 교체된 한글도 현재 identity 캐시와 보기 상태 사용", () => ReplacedSourceUsesFreshCache(w, s, root));
            Assert(w.LastError == null, "열기 중 UI 예외: " + w.LastError);
        }
        finally { Report(s, "open"); }
    }

    public static async Task RunImageEditingUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "image025"), art = Folder(s.DataRoot, "screenshots");
        var c = new PreviewAndEditorChecks { root = root, w = w, art = art, s = s };
        try
        {
            await Check("캡처 편집 전체 보기·중앙 정렬·원본 해상도 저장", () => shellAsync(w, art, root));
            await Check("그림판 편집 연결·변경 불러오기·실행 취소", () => paintReloadAsync(w, root));
            await Check("전체 선택 크롭·타원 주석 이동", c.FullSelectionCropAndEllipseMoveAsync);
            Assert(w.LastError == null, "이미지 편집 UI 예외: " + w.LastError);
        }
        finally { Report(s, "image"); }
    }

    public static async Task RunApiErrorsUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        try
        {
            await Check("한도 초과 오류 창·진단 정보·재요청 금지", () => VerifyApiErrorDialogQuotaAsync(s, w));
            await Check("요청 제한 오류 창·서버 대기 시간·재시도", () => VerifyApiErrorDialogRateLimitAsync(s, w));
        }
        finally { Report(s, "api-error"); }
    }

    /// <summary>
    /// The source folder holds a text file and a folder with a nested file and an empty folder;
    /// the selection names the nested file as well, so packing must drop it once.
    /// </summary>
    public static async Task RunArchiveOperationsUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "archive-operations026"), outputs = Folder(root, "결과"), input = Folder(root, "원본");
        string text = WriteNested(input, "한글 보고서.txt", "압축 원본 본문"), nested = WriteNested(input, "설계 자료/하위/리비전.md", "# 리비전");
        Directory.CreateDirectory(Path.Combine(input, "설계 자료", "빈 폴더", "더빈폴더"));
        var selected = new List<string> { text, Path.Combine(input, "설계 자료"), nested };
        string[] expected = ArchiveTree(input);
        string signature = FileService.Signature(input);
        try
        {
            await Check("ZIP·TAR.GZ 단계별 압축과 해제·암호·TAR 연결·7z/RAR·되돌리기·취소", () => CompressionLevelsAsync(s, root, outputs, input, selected, expected, signature, text));
            await Check("압축·추출 충돌 처리·안전하지 않은 ZIP·손상 본문 거부", async () => await OperationArchiveSafetyAndCorruptionAsync(s, root, outputs, input, signature, text,
                ArchiveResult(await s.Files.CompressFilesAsync(selected, Path.Combine(outputs, "보관.zip")), "compress"), expected));
            await Check("TAR.GZ 이름 충돌·같은 이름 파일·./ 루트 TAR", () => OperationTarSafetyAndCompleteSuccessCasesAsync(s, root, outputs, text));
            await CheckSplitArchivesAsync(s, root);
        }
        finally { Report(s, "archive-operations"); }
    }

    /// <summary>
    /// queueA and queueB each hold two text files, which the queue check expects ready at its end;
    /// the other checks make their own folders under the same root.
    /// </summary>
    public static async Task RunFolderIndexUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "folder-index026"), queueA = Path.Combine(root, "대기열A"), queueB = Path.Combine(root, "대기열B");
        var c = new FolderIndexChecks
        {
            root = root, s = s, w = w, queueA = queueA, queueB = queueB,
            a1 = WriteInDirectory(queueA, "a1.txt", "대기열 A 첫 문서"), a2 = WriteInDirectory(queueA, "a2.txt", "대기열 A 둘째 문서"),
            b1 = WriteInDirectory(queueB, "b1.txt", "대기열 B 첫 문서"), b2 = WriteInDirectory(queueB, "b2.txt", "대기열 B 둘째 문서")
        };
        try
        {
            await Check("폴더별 비재귀·복수 확장자·제외 항목의 기존 검색 캐시 보존", c.IndexSelectedExtensionsAsync);
            await Check("진행 중 취소 뒤 재호출·기존 준비 캐시 재사용", c.CancelAndResumeIndexAsync);
            await Check("두 폴더 대기열·동일 요청 합침·진행 중 UI 응답", c.QueueFolderIndexAsync);
            await Check("등록된 활성 폴더만 실행·등록 제거와 백업/이전의 설정 보존", c.RegisteredIndexFoldersAsync);
        }
        finally { Report(s, "folder-index"); }
    }

    public static async Task RunHtmlScriptsUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady; w.SetPreview(true);
        var c = new PreviewAndEditorChecks { root = Folder(Work(s), "html025"), w = w, art = Folder(s.DataRoot, "screenshots"), s = s };
        try
        {
            await Check("HTML 스크립트 차단과 Markdown 표의 실제 보기", c.HtmlAndMarkdownPreviewAsync);
            Assert(w.LastError == null, "HTML 미리보기 UI 예외: " + w.LastError);
        }
        finally { Report(s, "html"); }
    }

    /// <summary>
    /// The checks run in order on one folder: Enter renames original, Escape cancels on the
    /// result, a focus change renames the second file, and the last one tries that file's name
    /// onto the occupied one.
    /// </summary>
    public static async Task RunRenameUiAsync(MainWindow w, AppServices s)
    {
        results.Clear(); await w.WhenReady;
        string root = Folder(Work(s), "rename025");
        var c = new RenameChecks
        {
            w = w, pane = w.PrimaryPane, s = s, root = root,
            original = WriteInDirectory(root, "확정전.txt", "Enter로 확정할 테스트 문서"), renamed = Path.Combine(root, "확정후.txt"),
            blurOriginal = WriteInDirectory(root, "포커스전.txt", "포커스를 옮겨 확정할 문서"), blurRenamed = Path.Combine(root, "포커스후.txt"),
            occupied = WriteInDirectory(root, "충돌대상.txt", "충돌 대상 원본 보존")
        };
        await w.NavigateAsync(root, c.pane, true, true);
        try
        {
            await Check("Enter로 실제 이름 변경과 읽기 화면 복귀", c.VerifyEnterRenameAsync);
            await Check("Escape 취소·갱신 중 입력 유지·지연 재진입 없음", c.VerifyEscapeRenameAsync);
            await Check("포커스 이동으로 이름 확정", c.VerifyBlurRenameAsync);
            await Check("대기 중 새로고침은 목록을 비우지 않음", c.PendingRefreshKeepsEntriesAsync);
            await Check("같은 이름 충돌은 두 파일 보존", c.ConflictingRenameKeepsBothFilesAsync);
        }
        finally { Report(s, "rename"); }
    }

    /// <summary>
    /// Runs three store-level checks, each on its own profile directory so rows never leak between
    /// checks, then three file-operation checks that share one AppServices profile under the same
    /// root.
    /// </summary>
    public static async Task RunFavoriteBindingTestsAsync(AppServices s) {
        string root = Path.Combine(Work(s), "즐겨찾기결합");
        Directory.CreateDirectory(root);
        await Check("재사용된 동일 native id가 다른 경로의 즐겨찾기를 가져오지 않음", () => {
            // A fresh Store on a dedicated profile path means AllMeta below sees only the single
            // seeded row.
            using var store = new Store(Path.Combine(root, "id-collision-profile"));
            string favoriteFolder = Path.Combine(root, "등록한폴더"); string similar = Path.Combine(root, "등록안한폴더");
            Directory.CreateDirectory(favoriteFolder);
            Directory.CreateDirectory(similar);
            SeedFavoriteBinding(store, "shared-native-id", favoriteFolder, true, "등록한 메모");
            // The id matches the seeded row but the path does not, so the lookup has to come back
            // empty, with no favorite and an empty note.
            Metadata miss = store.Metadata(similar, "shared-native-id");
            Assert(!miss.Favorite && miss.Note.Length == 0, "다른 경로에 즐겨찾기·메모 전이 금지");
            // Single() also fails if the read inserted a second row, so this proves the lookup
            // neither rewrote nor added a row.
            Assert(store.AllMeta().Single().Path == favoriteFolder, "조회가 저장 경로를 다시 쓰지 않음");
            return Task.CompletedTask;
        });
        await Check("정확한 경로의 메타데이터 우선·읽기 부작용 없음", () => {
            using var store = new Store(Path.Combine(root, "path-first-profile"));
            string exactFolder = Path.Combine(root, "기존A"); string sameIdFolder = Path.Combine(root, "기존B");
            SeedFavoriteBinding(store, "id-A", exactFolder, true, "A 메모");
            SeedFavoriteBinding(store, "id-B", sameIdFolder, false, "B 메모");
            // Path and id point at different rows here: the path matches row B and the id matches
            // row A. Expecting B's values shows the path match wins.
            Metadata selected = store.Metadata(sameIdFolder, "id-A");
            Assert(!selected.Favorite && selected.Note == "B 메모", "id보다 정확한 경로 우선");
            // Row A keeps its original path, so resolving by path did not re-bind A's id to B's
            // folder.
            Assert(store.AllMeta().Single(m => m.Id == "id-A").Path == exactFolder, "다른 행 경로 유지");
            return Task.CompletedTask;
        });
        await Check("같은 id로 저장한 서로 다른 오프라인 경로를 독립 보관", () => {
            using var store = new Store(Path.Combine(root, "save-isolation-profile"));
            string offlineA = Path.Combine(root, "오프라인A"); string offlineB = Path.Combine(root, "오프라인B");
            Metadata first = new() { Id = "same-id", Path = offlineA, Favorite = true, Note = "A", Tags = ["A태그"] };
            Metadata second = new() { Id = "same-id", Path = offlineB, Favorite = false, Note = "B", Tags = ["B태그"] };
            // Both objects start with the same Id and different paths; saving them in turn must
            // give two rows rather than the second replacing the first.
            store.SaveMeta(first); store.SaveMeta(second);
            // After the saves the two objects must carry different Id values, so a lookup by the
            // shared id alone cannot pick the wrong row.
            Assert(first.Id != second.Id && store.AllMeta().Count == 2, "다른 경로를 덮어쓰지 않음");
            Assert(store.Metadata(offlineA, "same-id").Favorite && !store.Metadata(offlineB, "same-id").Favorite, "경로별 즐겨찾기 분리");
            // Saving an explicit unfavorite on the first row must stick; a later read must not
            // turn it back on from the other row that shares the id.
            first.Favorite = false; store.SaveMeta(first);
            Assert(!store.Metadata(offlineA, "same-id").Favorite, "명시한 즐겨찾기 해제를 다시 켜지 않음");
            return Task.CompletedTask;
        });

        string previousOverride = NativeAssets.Root;
        try {
            using var services = new AppServices(Path.Combine(root, "file-operation-profile"));
            // Sets favorite, group, order, tags and note on a folder and on a file inside it,
            // copies the folder, then checks the copies.
            await Check("폴더 복사본은 분류만 유지·즐겨찾기는 추가하지 않음", async () => {
                string from = Path.Combine(root, "복사원본"); string destination = Path.Combine(root, "복사대상");
                Directory.CreateDirectory(from); Directory.CreateDirectory(destination);
                string file = Path.Combine(from, "분류.txt"); File.WriteAllText(file, "분류 보존");
                foreach (string source in new[] { from, file }) {
                    Metadata meta = services.Files.Entry(source).Meta;
                    // Favorite group and order are set to non-default values so the test can tell
                    // a reset to defaults on the copy from a value that was never set.
                    meta.Favorite = true; meta.FavoriteGroup = "수동등록"; meta.FavoriteOrder = 7; meta.Tags.Add("업무태그"); meta.Note = "분류 메모"; services.Store.SaveMeta(meta);
                }
                // The destination is empty, so the "keep" conflict mode never applies and the copy
                // lands at destination/folder name.
                await services.Files.ExecuteAsync("copy", [from], destination, "keep", default);
                string copied = Path.Combine(destination, Path.GetFileName(from));
                // Both the copied folder and the nested file are checked: tags and note carry
                // over, while favorite, group and order (0 and empty) must not.
                foreach (string target in new[] { copied, Path.Combine(copied, "분류.txt") }) {
                    Metadata meta = services.Files.Entry(target).Meta;
                    Assert(!meta.Favorite && meta.FavoriteGroup.Length == 0 && meta.FavoriteOrder == 0 && meta.Tags.Contains("업무태그") && meta.Note == "분류 메모", "복사 시 즐겨찾기만 제외하고 분류 보존");
                }
                var favorites = services.Files.SavedEntries("favorites");
                // The originals stay in the favorites list and no favorite entry may lie inside
                // the copied tree.
                Assert(favorites.Any(f => f.Path == from) && favorites.Any(f => f.Path == file) && !favorites.Any(f => FileService.Inside(copied, f.Path)), "즐겨찾기 목록에 복사본을 만들지 않음");
            });
            // The destination already has a hand-favorited file with the same name; a "replace"
            // copy overwrites its content.
            await Check("이미 직접 등록한 대상 즐겨찾기는 덮어쓰기 복사 후에도 유지", async () => {
                string from = Path.Combine(root, "덮어쓰기원본"); string destination = Path.Combine(root, "덮어쓰기대상");
                Directory.CreateDirectory(from); Directory.CreateDirectory(destination);
                string source = Path.Combine(from, "문서.txt"); string existing = Path.Combine(destination, "문서.txt");
                File.WriteAllText(source, "새 내용"); File.WriteAllText(existing, "기존 내용");
                Metadata sourceMeta = services.Files.Entry(source).Meta; sourceMeta.Tags.Add("복사분류"); services.Store.SaveMeta(sourceMeta);
                Metadata existingMeta = services.Files.Entry(existing).Meta; existingMeta.Favorite = true; existingMeta.FavoriteGroup = "직접 등록"; services.Store.SaveMeta(existingMeta);
                await services.Files.ExecuteAsync("copy", [source], destination, "replace", default);
                Metadata final = services.Files.Entry(existing).Meta;
                // The target must end with both its own favorite and group and the tag copied from
                // the source, so the copy merges metadata instead of replacing it.
                Assert(final.Favorite && final.FavoriteGroup == "직접 등록" && final.Tags.Contains("복사분류"), "명시 등록된 대상은 해제하지 않음");
            });
            // A move, unlike a copy, carries favorite, tags and note to the new location, and undo
            // must carry them back.
            await Check("명시한 폴더 이동·되돌리기는 즐겨찾기·태그·메모를 함께 이동", async () => {
                string from = Path.Combine(root, "이동원본"); string destination = Path.Combine(root, "이동대상");
                Directory.CreateDirectory(from); Directory.CreateDirectory(destination);
                string file = Path.Combine(from, "이동.txt"); File.WriteAllText(file, "이동 보존");
                foreach (string source in new[] { from, file }) {
                    Metadata meta = services.Files.Entry(source).Meta; meta.Favorite = true; meta.Tags.Add("이동태그"); meta.Note = "이동 메모"; services.Store.SaveMeta(meta);
                }
                // The returned Operation is kept because UndoAsync below needs it to reverse this
                // exact move.
                Operation operation = await services.Files.ExecuteAsync("move", [from], destination, "keep", default);
                string moved = Path.Combine(destination, Path.GetFileName(from));
                foreach (string target in new[] { moved, Path.Combine(moved, "이동.txt") }) {
                    Metadata meta = services.Files.Entry(target).Meta;
                    Assert(meta.Favorite && meta.Tags.Contains("이동태그") && meta.Note == "이동 메모", "명시 이동의 분류 유지");
                }
                // Queries the old path with the moved folder's native id; a favorite here would
                // mean the old location still resolves to the moved row.
                Assert(!services.Store.Metadata(from, ShellInterop.Identity(moved)).Favorite, "같은 native id로 옛 경로를 조회해도 즐겨찾기를 다시 옮기지 않음");
                // No metadata row may remain at or under the old folder path once the move has
                // finished.
                Assert(!services.Store.AllMeta().Any(m => FileService.Inside(from, m.Path)), "옛 경로의 분류 행 제거");
                // Undo moves the folder back, so both the folder and its file must be favorites
                // again at their original paths.
                await services.Files.UndoAsync(operation, default);
                var restored = services.Files.Entry(from);
                Assert(restored.Meta.Favorite && services.Files.Entry(file).Meta.Favorite, "되돌리기 후 원래 즐겨찾기 복원");
            });
        }
        finally {
            NativeAssets.Root = previousOverride;
        }
    }

    /// <summary>
    /// Writes a meta row with raw SQL, bypassing SaveMeta, so a test can set up exact id and path
    /// pairs that the save rules might otherwise change. Tags and extra get empty JSON values, and
    /// the bool is stored as 1 or 0.
    /// </summary>
    static void SeedFavoriteBinding(Store store, string id, string path, bool favorite, string note) => 
        store.Execute("INSERT INTO meta(id,path,tags,note,role,favorite,grp,ord,extra) VALUES(@p0,@p1,'[]',@p2,'',@p3,'',0,'{}')", id, path, note, favorite ? 1 : 0);

    /// <summary>
    /// Checks that a long file name in a narrow column gets a tooltip with the full name and local
    /// modified time, in both list and large-icon views.
    /// </summary>
    public static async Task RunFileTooltipAsync(MainWindow window, AppServices services) {
        results.Clear(); await window.WhenReady; string folder=Path.Combine(Work(services),"file-tooltip211"); Directory.CreateDirectory(folder);
        // A name of 110 Hangul characters plus a suffix is far wider than a 180-pixel column, so
        // the tooltip is the only place the full name can be read.
        string name=new string('가',110)+"_검토용_긴_파일명.txt"; string file=Path.Combine(folder,name);
        // A fixed UTC write time gives the tooltip a known value; the assertion formats it in
        // local time, as the UI shows it.
        File.WriteAllText(file,"풍선 도움말 검증"); File.SetLastWriteTimeUtc(file,new DateTime(2026,11,17,3,4,5,DateTimeKind.Utc));
        try {
            await Check("좁은 파일명 열의 전체 이름·수정일 풍선 도움말 바인딩", async()=>{
                await window.NavigateAsync(folder,null,true,true); window.SetLargeIcons(false);
                var entry=window.PrimaryPane.Entries.Single();
                window.PrimaryPane.GridView.Columns[0].Width=180;
                window.PrimaryPane.GridView.ScrollIntoView(entry);
                await Settle(); window.PrimaryPane.GridView.UpdateLayout();
                // The row exists only after ScrollIntoView and UpdateLayout, because DataGrid
                // virtualizes rows that are off screen.
                var row=(DataGridRow)window.PrimaryPane.GridView.ItemContainerGenerator.ContainerFromItem(entry);
                // Takes the first ToolTip found among the row's descendants, which is the name
                // cell's tooltip.
                var tooltip=TodoVisual<FrameworkElement>(row).Select(element=>element.ToolTip).OfType<ToolTip>().FirstOrDefault();
                Assert(tooltip?.Content is TextBlock,"이름 셀 풍선 생성");
                var content=(TextBlock)tooltip.Content;
                Assert(content.Text.Contains(name,StringComparison.Ordinal)&&content.Text.Contains("수정일: "+entry.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),StringComparison.Ordinal),"전체 파일명과 실제 로컬 수정일");
                // Wrapping with a maximum width of at least 520 keeps the very long name on
                // several lines instead of one line running off screen.
                Assert(content.TextWrapping==TextWrapping.Wrap&&tooltip.MaxWidth>=520,"긴 파일명 줄바꿈");
            });
            await Check("큰 아이콘 보기에서도 동일한 전체 이름과 수정일 표시", async()=>{
                window.SetLargeIcons(true); await Settle(); window.PrimaryPane.IconView.UpdateLayout();
                // The folder holds a single file, so index 0 is that file's icon container.
                var container=(ListBoxItem)window.PrimaryPane.IconView.ItemContainerGenerator.ContainerFromIndex(0);
                var content=TodoVisual<FrameworkElement>(container).Select(element=>element.ToolTip).OfType<ToolTip>().FirstOrDefault()?.Content as TextBlock;
                Assert(content!=null&&content.Text.Contains(name,StringComparison.Ordinal)&&content.Text.Contains("수정일:"),"아이콘에 풍선 바인딩");
                // Switches back to the list view so later suites find the grid layout they expect.
                window.SetLargeIcons(false);
            });
            Assert(window.LastError==null,"풍선 표시 중 예외: "+window.LastError);
        }
        finally { Report(services,"file-tooltip211"); }
    }

    /// <summary>
    /// Checks the perspective transform on generated images and in the capture perspective window.
    /// It covers identity rectification, corner correspondence and the transparent outside area,
    /// rejection of crossed, collinear and cancelled input, and a single-step undo after applying.
    /// </summary>
    public static async Task RunPerspectiveUiAsync(MainWindow w, AppServices s)
    {
        results.Clear();
        await w.WhenReady;
        var art = Path.Combine(s.DataRoot, "screenshots");
        Directory.CreateDirectory(art);
        try
        {
            await Check("네 모서리 원근 보정 · 원본 사각형 픽셀 동일성", () =>
            {
                // Rectifying with the image's own rectangle corners must reproduce the same 48 by
                // 40 image pixel for pixel.
                var source = PerspectiveFixture(48, 40);
                var result = PerspectiveTransform.Rectify(source, PerspectiveTransform.RectangleCorners(48, 40));
                Assert(result.PixelWidth == 48 && result.PixelHeight == 40 && PerspectivePixels(source).SequenceEqual(PerspectivePixels(result)), "원본 사각형은 해상도·픽셀 유지");
                return Task.CompletedTask;
            });
            await Check("비대칭 사다리꼴의 네 꼭짓점 대응·원근 변형 바깥 투명도", () =>
            {
                var source = PerspectiveFixture(48, 40);
                // Uses an asymmetric quad in clockwise order from the top-left. Each selected
                // source corner must map to the matching corner of the output rectangle, with
                // every channel within 1 of the source pixel.
                var selected = new[] { new Point(8, 4), new Point(38, 7), new Point(44, 35), new Point(3, 32) };
                var rectified = PerspectiveTransform.Rectify(source, selected);
                var targets = PerspectiveTransform.RectangleCorners(rectified.PixelWidth, rectified.PixelHeight);
                for (var i = 0; i < 4; i++)
                    Assert(PerspectivePixel(source, (int)selected[i].X, (int)selected[i].Y).Zip(PerspectivePixel(rectified, (int)targets[i].X, (int)targets[i].Y)).All(p => Math.Abs(p.First - p.Second) <= 1), $"선택 모서리 {i}가 결과 사각형 모서리에 대응");
                // Warp keeps the source frame. Pixel (0,0) lies outside the quad, whose top-left
                // corner is (8,4), so its alpha must be 0, while the centre (24,20) lies inside
                // and must be nearly opaque.
                var warped = PerspectiveTransform.Warp(source, selected);
                Assert(PerspectivePixel(warped, 0, 0)[3] == 0 && PerspectivePixel(warped, 24, 20)[3] > 250, "모서리 변형의 바깥 투명·내부 이미지");
                return Task.CompletedTask;
            });
            await Check("교차·퇴화 모서리 거부·보정 취소", () =>
            {
                var source = PerspectiveFixture(48, 40);
                // The corners (0,0), (47,39), (47,0), (0,39) make the first and third edges cross
                // in a bow tie, so IsConvexQuad must reject them and Rectify must throw
                // ArgumentException. Four points on y = 0 enclose no area and are rejected too.
                var crossed = new[] { new Point(0, 0), new Point(47, 39), new Point(47, 0), new Point(0, 39) };
                Assert(!PerspectiveTransform.IsConvexQuad(crossed, 48, 40, out _), "교차한 모서리 거부");
                try { PerspectiveTransform.Rectify(source, crossed); throw new Exception("교차 영역 허용"); } catch (ArgumentException) { }
                Assert(!PerspectiveTransform.IsConvexQuad([new Point(0, 0), new Point(10, 0), new Point(20, 0), new Point(30, 0)], 48, 40, out _), "퇴화 영역 거부");
                // An already-cancelled token must make Rectify throw OperationCanceledException,
                // even for the identity rectangle.
                using var cancellation = new CancellationTokenSource();
                cancellation.Cancel();
                try { PerspectiveTransform.Rectify(source, PerspectiveTransform.RectangleCorners(48, 40), cancellation.Token); throw new Exception("취소 무시"); }
                catch (OperationCanceledException) { }
                return Task.CompletedTask;
            });
            await Check("네 모서리 편집 창·결과 미리보기·적용·한 번에 원본과 주석 복원", async () =>
            {
                // Builds a 240 by 160 document with one rectangle mark, and keeps its exported
                // pixels to compare after undo.
                var document = new CaptureEditDocument(PerspectiveFixture(240, 160));
                document.Add(new CaptureMark("rectangle", [new Point(70, 50), new Point(130, 100)], Colors.RoyalBlue, 3, "", 24));
                var original = PerspectivePixels(document.Export());
                var window = new CapturePerspectiveWindow(w, document);
                window.Show();
                await Settle();
                try
                {
                    Assert(window.RectifyMode && window.CornerCount == 4, "기본 문서 원근 펴기와 네 핸들");
                    // Sets four corners inside the image and waits at most 10 seconds for the
                    // preview before applying. Applying must change the width and clear the marks,
                    // and one Undo must restore the size, the mark and the exported pixels.
                    window.SetCorners([new(25, 12), new(210, 4), new(229, 147), new(9, 149)]);
                    await window.WaitForPreviewAsync().WaitAsync(TimeSpan.FromSeconds(10));
                    Assert(window.PreviewReady, "보정 결과 미리보기");
                    CaptureService.Save(CaptureService.WindowImage(new WindowInteropHelper(window).Handle), art, "39-네모서리원근보정", "png", false);
                    await window.ApplyAsync();
                    Assert(window.Applied && document.Width != 240 && document.Marks.Count == 0, "원근 보정 적용");
                    document.Undo();
                    Assert(document.Width == 240 && document.Height == 160 && document.Marks.Count == 1 && PerspectivePixels(document.Export()).SequenceEqual(original), "이미지·주석을 한 번의 실행 취소로 복원");
                }
                finally { window.Close(); }
            });
        }
        finally { Report(s, "perspective"); }
    }

    /// <summary>
    /// Runs work as a window job, with its progress window and footer, as file commands do.
    /// </summary>
    private static Task RunJob(MainWindow w, string label, Func<CancellationToken, Task> work, bool canCancel) => w.JobAsync(label, work, canCancel);

    sealed partial class ThumbnailLayout
    {
        /// <summary>
        /// Size and panel position of the tile at index, for the thumbnail layout log.
        /// </summary>
        public object TileRecord(int index)
        {
            var tile = (FrameworkElement)VisualTreeHelper.GetChild(panel, index);
            return new { item = tile.DataContext?.ToString(), tile.ActualWidth, tile.ActualHeight, position = tile.TranslatePoint(new Point(), panel) };
        }
    }
}
