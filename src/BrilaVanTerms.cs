/*
 * Holds the application's terms-of-service text as fixed data with no behavior of its own: an
 * effective-date string, a short About paragraph, and an ordered array of titled sections. Callers
 * read these members directly. Nothing here formats, loads or checks the text, and no member
 * depends on another, so there is no call order to keep. Each section body is a single string
 * whose paragraphs are separated by a blank line, written as \r\n\r\n. Each title carries its
 * section number as plain text.
 */
namespace BrilaVan.Windows;

/// <summary>
/// Being static, the class cannot be instantiated and serves only as a container for the three text
/// members. Being internal, it is visible only inside this assembly, so changing any wording means
/// rebuilding the assembly.
/// </summary>
internal static class BrilaVanTerms
{
    /// <summary>
    /// Section 25 tells readers that the updated effective date appears on this page, so this value
    /// should change whenever a section's wording changes. As a const, it is substituted at every
    /// place that reads it. Every use therefore shows the value from the same build.
    /// </summary>
    internal const string EffectiveDate = "July 18, 2026";

    /// <summary>
    /// The + joins are between string literals only, which makes the whole expression a constant
    /// and allows a const field here. A value computed at run time could not be joined in without
    /// changing the field to static readonly. Every fragment except the last ends with a space, so
    /// words meet cleanly at each join. Dropping one of those trailing spaces would fuse two words,
    /// such as "code-based" running into the next word.
    /// </summary>
    internal const string About =
        "BrilaVan is a television and media playback application with code-based access, " +
        "device validation, playlist updates, program-guide support, favorites, and viewing tools. " +
        "Use the Up and Down buttons on your remote to read this page. Press Back at any time to close it.";

    /// <summary>
    /// Entries keep their written order, and the number in each Title is typed text rather than
    /// computed from the index. Inserting, removing or moving a section therefore means renumbering
    /// the later titles by hand. For example, a new entry placed after the fourth one leaves two
    /// titles starting with "5." until they are edited. The Title and Body element names let
    /// callers write entry.Title and entry.Body, while deconstruction goes by position, title
    /// first. static readonly binds the field to this one array, which is built once by the type's
    /// static initialization before the first access. The bodies contain curly quotes, apostrophes
    /// and an em dash as literal characters. The source file's encoding must preserve them, or they
    /// will show up garbled on screen.
    /// </summary>
    internal static readonly (string Title, string Body)[] Sections =
    {
        ("1. Acceptance of these Terms",
            "These Terms of Service (the “Terms”) are a binding agreement between you and the independent " +
            "operator of the BrilaVan application and related access services (“BrilaVan,” “we,” " +
            "“us,” or “our”). They govern your download, installation, activation, access, and use of the " +
            "BrilaVan application, its activation system, its program-guide features, and any related " +
            "support or configuration services.\r\n\r\n" +
            "By purchasing access, requesting or redeeming an activation code, installing the application, " +
            "selecting an acceptance control when one is presented, or continuing to use BrilaVan, you " +
            "confirm that you have read, understood, and agreed to these Terms. If you do not agree, do not " +
            "purchase access, activate a code, or use the application.\r\n\r\n" +
            "If you use BrilaVan for another person, household, organization, or business, you represent " +
            "that you have authority to accept these Terms for that person or entity. You remain responsible " +
            "for activity performed through your activated device or code."),

        ("2. What BrilaVan provides",
            "BrilaVan is a media-access and playback application. It may organize channels, programs, " +
            "movies, series, electronic program guide information, favorites, playback history, and other " +
            "media-related information obtained from sources configured for the service. BrilaVan may " +
            "also validate activation status, device limits, expiration dates, application versions, and " +
            "service configuration before allowing access.\r\n\r\n" +
            "BrilaVan does not transfer ownership of any television channel, movie, program, trademark, " +
            "artwork, guide data, or other third-party content. An activation purchase grants only a limited " +
            "right to use the BrilaVan application and the service configuration made available for the " +
            "applicable access period. Availability of any particular channel, program, category, schedule, " +
            "logo, title, or feature is not guaranteed.\r\n\r\n" +
            "The application may download updated playlist and guide information when it starts. Channels, " +
            "categories, guide entries, server addresses, artwork, and other configuration data may change " +
            "without an application update."),

        ("3. Eligibility and lawful use",
            "You must be legally capable of entering a contract where you live. If you are under the age of " +
            "legal majority, a parent or legal guardian must review and accept these Terms and supervise " +
            "your use. BrilaVan is not directed to children for independent purchase or activation.\r\n\r\n" +
            "You may use BrilaVan only for lawful, personal, non-commercial viewing unless we give you " +
            "written permission for another use. You are responsible for determining whether your access to " +
            "any media source or content is authorized in your location. You may not use BrilaVan to " +
            "obtain, distribute, retransmit, publicly perform, sell, share, or exploit copyrighted or " +
            "restricted material without permission from the appropriate rights holder.\r\n\r\n" +
            "BrilaVan must not be used to evade geographic restrictions, access controls, device limits, " +
            "payment requirements, copyright protections, or other security measures. We may deny, suspend, or " +
            "terminate access when we reasonably believe the application, activation system, or configured " +
            "media sources are being used unlawfully or abusively."),

        ("4. Activation codes",
            "Access requires a valid BrilaVan activation code. Codes are issued after payment or through an " +
            "authorized promotional or support process. Each code is unique and may be assigned to a specific " +
            "access plan, playlist configuration, device limit, customer note, activation date, and expiration " +
            "date.\r\n\r\n" +
            "Activation codes are licenses, not stored-value cards, bank accounts, passwords for third-party " +
            "services, or ownership interests. A code may not be resold, posted publicly, transferred for " +
            "profit, copied into another product, or shared beyond its assigned device allowance. We may reject " +
            "codes that are invalid, disabled, expired, refunded, disputed, duplicated, altered, obtained " +
            "through fraud, or used beyond their device limit.\r\n\r\n" +
            "You are responsible for typing the code correctly and protecting it from unauthorized use before " +
            "activation. If you publicly disclose a code or allow another person to activate it, we are not " +
            "required to replace it. We may require reasonable proof of purchase before assisting with a lost, " +
            "mistyped, or disputed code."),

        ("5. Device limits and device binding",
            "A license may be limited to one device, two devices, or another limit expressly assigned by us. " +
            "The first eligible devices that successfully activate the code occupy the available device slots. " +
            "Device identification may be based on an application-generated identifier, cryptographic value, " +
            "device characteristics, installation state, or a combination of those factors.\r\n\r\n" +
            "Reinstalling the application, clearing application data, replacing a television or streaming " +
            "device, performing a factory reset, changing certain system components, or modifying the operating " +
            "system may cause BrilaVan to recognize the installation as a new device. A device transfer is " +
            "not automatic. We may reset a device slot after reasonable verification, but we are not obligated " +
            "to approve repeated or suspicious resets.\r\n\r\n" +
            "When a code permits two devices, both devices share the same plan, activation date, and expiration " +
            "date. Activating the second device does not restart or extend a 30-day period. Lowering a license’s " +
            "permitted device count may cause an additional device to lose access during its next validation."),

        ("6. Thirty-day access",
            "A 30-day plan begins when the code is first successfully activated, not when the code is created " +
            "or delivered, unless a written offer clearly states otherwise. The access period runs for thirty " +
            "consecutive 24-hour periods based on server time. It expires automatically at the end of that " +
            "period.\r\n\r\n" +
            "Thirty-day access does not automatically renew and does not automatically charge you again. " +
            "Continued access after expiration requires a new valid code or another arrangement approved by us. " +
            "Unused time is not paused when a device is powered off, disconnected, not being watched, " +
            "temporarily unavailable, or moved to another device.\r\n\r\n" +
            "If a device slot is reset while a 30-day license remains active, the original activation time and " +
            "expiration normally remain unchanged. We may voluntarily restart or extend a period as a courtesy, " +
            "but doing so once does not create a continuing obligation to do so again."),

        ("7. Unlimited access",
            "“Unlimited” means that the assigned license does not have a preset 30-day expiration date while " +
            "the BrilaVan service remains available and the license remains active and in good standing. " +
            "It does not mean lifetime ownership, perpetual operation, guaranteed support forever, unlimited " +
            "devices, unlimited bandwidth, or an irreversible right to use every future version or feature.\r\n\r\n" +
            "Unlimited access remains subject to these Terms, device limits, lawful-use requirements, technical " +
            "availability, security rules, service changes, and our right to suspend or discontinue the " +
            "application or service. We may terminate an unlimited license for fraud, charge reversal, code " +
            "resale, account sharing beyond the device allowance, abuse, unlawful use, attacks on the service, " +
            "or another material violation of these Terms.\r\n\r\n" +
            "If BrilaVan is permanently discontinued for legitimate business, legal, security, or technical " +
            "reasons, “unlimited” access ends with the discontinued service except where applicable law " +
            "requires a different remedy."),

        ("8. Prices, payment, and code delivery",
            "Prices displayed in the application are the prices offered at that time and may change for future " +
            "purchases. A price change does not shorten an already activated access period. Unless stated " +
            "otherwise, payment is a one-time payment for the selected plan and is not an automatically " +
            "renewing subscription.\r\n\r\n" +
            "Payments may be processed through Cash App or another third-party payment service. Those payment " +
            "providers operate under their own terms and privacy practices. BrilaVan does not control their " +
            "account eligibility, transaction holds, fraud reviews, transfer delays, reversals, outages, or fees. " +
            "You are responsible for entering the correct payment recipient and amount.\r\n\r\n" +
            "When instructed on the payment screen, send a working email address in the payment note so your " +
            "code can be delivered. You are responsible for spelling the address correctly and checking spam or " +
            "filtered folders. A payment screenshot alone may not prove that funds were completed and received. " +
            "Codes are issued after the payment can reasonably be verified."),

        ("9. Refunds and payment disputes",
            "Except where applicable law requires otherwise, completed payments are generally non-refundable " +
            "after an activation code has been issued and successfully activated because access is delivered " +
            "digitally and begins immediately. Before activation, contact support promptly if you paid the " +
            "wrong amount, used an incorrect email address, or did not receive a code.\r\n\r\n" +
            "A temporary outage, individual channel change, guide inaccuracy, device incompatibility, internet " +
            "problem, change by a third-party content source, or personal decision not to use the service does " +
            "not automatically create a refund right. We may provide a replacement code, device reset, time " +
            "adjustment, troubleshooting assistance, or refund at our discretion when appropriate.\r\n\r\n" +
            "Initiating a payment reversal, charge dispute, or fraud claim after receiving or using a code may " +
            "result in immediate suspension of the related license while the matter is reviewed. Nothing in this " +
            "section limits rights that cannot legally be waived under applicable consumer-protection law."),

        ("10. No recurring billing",
            "BrilaVan does not interpret silence or continued use as permission to charge you again. The " +
            "30-day and unlimited plans described in the application are one-time purchases unless a separate " +
            "written offer clearly and conspicuously states that it renews. We do not require cancellation to " +
            "prevent another charge when no recurring plan was purchased.\r\n\r\n" +
            "If a future BrilaVan offer includes automatic renewal, its price, billing frequency, renewal " +
            "timing, consent method, and cancellation instructions must be disclosed separately before " +
            "enrollment. These Terms alone do not enroll you in recurring billing."),

        ("11. Acceptable use",
            "You agree not to: share a code beyond its assigned device limit; sell or sublicense access; operate " +
            "a commercial viewing venue without written authorization; rebroadcast or restream content; scrape " +
            "or systematically copy guide data; overload servers; automate code guessing; probe private " +
            "endpoints; bypass validation; forge device information; interfere with another user; introduce " +
            "malware; exploit vulnerabilities; decompile the application except where law expressly permits; " +
            "remove notices; or use BrilaVan to violate another person’s rights.\r\n\r\n" +
            "You also agree not to use bots, scripts, modified clients, packet manipulation, emulators " +
            "configured to evade restrictions, cloned installations, stolen payment information, or unauthorized " +
            "credentials. Attempts to discover or expose private service addresses, database structures, session " +
            "tokens, signing material, or security controls may lead to immediate termination.\r\n\r\n" +
            "Reasonable security research must be reported privately through the available support channel and " +
            "must not access customer data, disrupt service, or publicly disclose an uncorrected vulnerability."),

        ("12. Content, playlists, and program guides",
            "Channel names, logos, schedules, categories, descriptions, ratings, posters, and other metadata " +
            "may be supplied by third parties and may contain errors, omissions, delays, or outdated " +
            "information. Program times can change without notice. Parental ratings and category labels are " +
            "informational only and must not replace household supervision.\r\n\r\n" +
            "Streams may start late, stop, buffer, change format, move to another address, become unavailable, " +
            "or be removed. We do not promise the continued availability of any particular channel, program, " +
            "movie, series, event, language, resolution, codec, caption track, audio track, or geographic " +
            "offering.\r\n\r\n" +
            "BrilaVan may refresh, replace, reorganize, or remove playlist and guide data to maintain " +
            "service, comply with law, respond to rights holders, address security concerns, or improve " +
            "performance. Such changes do not necessarily constitute a failure of the application or a breach " +
            "of these Terms."),

        ("13. Third-party rights and intellectual property",
            "The BrilaVan name, application code, original interface elements, logos, and original " +
            "documentation are protected by applicable intellectual-property laws. Subject to these Terms, we " +
            "grant you a personal, limited, revocable, non-exclusive, non-transferable license to install and " +
            "use the application on the number of devices authorized by your license.\r\n\r\n" +
            "Third-party names, channels, logos, artwork, movies, programs, trademarks, and metadata remain " +
            "the property of their respective owners. Their appearance in the application does not imply " +
            "sponsorship, endorsement, partnership, or ownership by BrilaVan.\r\n\r\n" +
            "If you are a rights holder and believe material accessible through BrilaVan infringes your " +
            "rights, contact us through the support channel supplied with the application or code delivery. " +
            "Provide enough information to identify the work, the disputed material or source, your authority, " +
            "your contact details, and the action requested. We may investigate, restrict, or remove access " +
            "while reviewing a credible complaint."),

        ("14. Internet, equipment, and compatibility",
            "You must provide a compatible Android or Android TV device, reliable internet connection, display, " +
            "network equipment, electrical power, and any other equipment needed to use BrilaVan. " +
            "Internet-provider charges, mobile-data charges, equipment costs, network restrictions, VPN " +
            "behavior, router settings, and household bandwidth are your responsibility.\r\n\r\n" +
            "Performance depends on factors outside our control, including device memory, processor capability, " +
            "storage, operating-system changes, decoder support, Wi-Fi signal, internet congestion, server " +
            "distance, and third-party stream quality. An application that works on one device model may behave " +
            "differently on another.\r\n\r\n" +
            "We may establish minimum supported versions or discontinue support for devices that cannot safely " +
            "or reliably run current software. Rooted, modified, unsupported, or uncertified devices may be " +
            "denied access or may receive limited support."),

        ("15. Updates and application changes",
            "We may release updates to correct defects, improve television navigation, modify playback, add " +
            "security controls, change interfaces, update compatibility, or comply with legal obligations. " +
            "Some updates may be required for continued access. Refusing or blocking a required update may " +
            "cause activation or playback to stop working.\r\n\r\n" +
            "We may add, remove, rename, combine, or redesign features. We do not promise that every existing " +
            "feature will remain available indefinitely or that an update will work with every older device. " +
            "Updates remain governed by the then-current Terms unless separate terms are presented.\r\n\r\n" +
            "You must obtain updates only from a source we approve. Modified, repackaged, unofficial, or " +
            "counterfeit builds may contain malware, steal codes, expose private information, or fail " +
            "validation. We are not responsible for damage caused by an unauthorized build."),

        ("16. Service availability and maintenance",
            "BrilaVan may be temporarily unavailable for maintenance, updates, security response, " +
            "infrastructure incidents, database work, hosting interruptions, network failures, legal requests, " +
            "or circumstances beyond our reasonable control. We may perform urgent maintenance without advance " +
            "notice.\r\n\r\n" +
            "We aim to provide a functional service but do not guarantee uninterrupted, error-free, or " +
            "delay-free operation. Validation may fail temporarily if the device cannot reach the internet or " +
            "if supporting infrastructure is unavailable. The application may require a current successful " +
            "validation before loading protected configuration.\r\n\r\n" +
            "We may limit traffic, sessions, requests, or downloads when needed to protect customers or " +
            "infrastructure. Repeated automated requests or abnormal device behavior may be blocked even if " +
            "the underlying code is otherwise active."),

        ("17. Suspension and termination",
            "We may suspend, restrict, or terminate a code or device when reasonably necessary to address " +
            "nonpayment, reversed payment, fraud, misuse, code resale, device-limit evasion, unauthorized " +
            "sharing, security threats, unlawful activity, harassment of support personnel, attacks on " +
            "infrastructure, or material violation of these Terms.\r\n\r\n" +
            "Where reasonable, we may request information or offer an opportunity to resolve a problem before " +
            "permanent termination. Immediate action may be taken when delay could cause harm, expose data, " +
            "violate law, or compromise the service.\r\n\r\n" +
            "After termination, the application may remove or stop using saved activation information and may " +
            "deny access to playlist configuration. Provisions that logically survive termination—including " +
            "payment obligations, intellectual-property protections, disclaimers, limitations of liability, " +
            "indemnity, and dispute provisions—remain effective."),

        ("18. Privacy and data practices",
            "To provide activation and support, BrilaVan may process an activation code, device identifier " +
            "or fingerprint, device name or model, application version, plan, activation time, expiration time, " +
            "last validation time, session-token information, network and diagnostic metadata, and messages " +
            "you send to support. If you place an email address in a payment note, it may be used to deliver " +
            "your code, verify the purchase, and provide related support.\r\n\r\n" +
            "Payment providers process payment-account information under their own policies. BrilaVan does " +
            "not need your payment-card or bank-login credentials and you should never send them in a support " +
            "message. Infrastructure providers may automatically process IP addresses, request times, error " +
            "logs, and security information needed to deliver and protect the service.\r\n\r\n" +
            "Profile names, profile colors, Kids Mode choices, securely hashed profile PINs, favorites, " +
            "Continue Watching entries, recently watched channels, and hidden categories may be synchronized " +
            "through the BrilaVan licensing service so permitted devices using the same activation can " +
            "share profile information. A local device cache may also be maintained for faster loading and " +
            "limited offline continuity. Clearing application data or uninstalling the app removes the local " +
            "cache, but synchronized profile information may be restored after the device successfully " +
            "validates again.\r\n\r\n" +
            "We use this information to issue and validate access, enforce device limits, troubleshoot " +
            "failures, prevent fraud, maintain security, communicate about a purchase, comply with law, and " +
            "improve reliability. We do not claim ownership of your email address or support messages, and " +
            "we do not sell personal information for money. Data may be retained as reasonably needed for " +
            "licensing, security, dispute resolution, legal compliance, backups, and fraud prevention."),

        ("19. Security of your device and information",
            "You are responsible for securing your device, home network, email account, payment account, and " +
            "activation code. Do not provide remote-control access to an unknown person claiming to be " +
            "support. We will not ask for your bank password, Cash App password, full payment-card number, " +
            "device unlock PIN, or unrelated account credentials.\r\n\r\n" +
            "No security system is perfect. Although reasonable controls may be used to protect licensing and " +
            "configuration, we cannot guarantee that unauthorized persons will never intercept traffic, exploit " +
            "a device, discover a playlist address after lawful delivery to an activated device, or compromise " +
            "a third-party provider.\r\n\r\n" +
            "Notify support promptly if you believe your code, device, email, or session has been compromised. " +
            "We may invalidate a session, reset a device slot, disable a code, or require a new application " +
            "build to protect the service."),

        ("20. Support",
            "Support is provided through the contact method supplied with your activation code, payment " +
            "instructions, application information page, or authorized seller. Support may include activation " +
            "assistance, device-slot resets, installation guidance, troubleshooting, and confirmation of known " +
            "outages.\r\n\r\n" +
            "Support does not include repairing your television, internet service, router, third-party payment " +
            "account, unrelated applications, or unauthorized modified software. We may request the application " +
            "version, device model, approximate time of the problem, error wording, and reasonable proof of " +
            "purchase.\r\n\r\n" +
            "Be respectful and do not send threats, harassment, illegal material, or sensitive credentials. " +
            "Abusive conduct may cause support communication to end and may result in license review where " +
            "necessary to protect staff or the service."),

        ("21. Disclaimers",
            "TO THE MAXIMUM EXTENT PERMITTED BY LAW, BRILAVAN IS PROVIDED “AS IS” AND “AS AVAILABLE.” WE " +
            "DISCLAIM IMPLIED WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, " +
            "NON-INFRINGEMENT, QUIET ENJOYMENT, AND ANY WARRANTY ARISING FROM COURSE OF DEALING OR USAGE OF " +
            "TRADE.\r\n\r\n" +
            "WE DO NOT WARRANT THAT THE APPLICATION WILL BE UNINTERRUPTED, ERROR-FREE, SECURE, COMPATIBLE WITH " +
            "EVERY DEVICE, OR FREE FROM HARMFUL COMPONENTS; THAT EVERY CHANNEL OR GUIDE ENTRY WILL BE AVAILABLE " +
            "OR ACCURATE; OR THAT A DEFECT WILL BE CORRECTED WITHIN A PARTICULAR TIME.\r\n\r\n" +
            "Some jurisdictions do not allow certain warranty exclusions. In those jurisdictions, the exclusions " +
            "apply only to the extent legally permitted, and you may have additional rights."),

        ("22. Limitation of liability",
            "TO THE MAXIMUM EXTENT PERMITTED BY LAW, BRILAVAN AND ITS OPERATOR, DEVELOPERS, SERVICE " +
            "PROVIDERS, AND AUTHORIZED DISTRIBUTORS WILL NOT BE LIABLE FOR INDIRECT, INCIDENTAL, SPECIAL, " +
            "CONSEQUENTIAL, EXEMPLARY, OR PUNITIVE DAMAGES; LOSS OF PROFITS, REVENUE, DATA, GOODWILL, OR USE; " +
            "DEVICE DAMAGE; INTERNET CHARGES; MISSED PROGRAMS; OR THIRD-PARTY CLAIMS ARISING FROM OR RELATED " +
            "TO THE APPLICATION OR SERVICE.\r\n\r\n" +
            "TO THE MAXIMUM EXTENT PERMITTED BY LAW, TOTAL LIABILITY FOR ALL CLAIMS ARISING FROM OR RELATED TO " +
            "A PARTICULAR PURCHASE OR LICENSE WILL NOT EXCEED THE AMOUNT YOU ACTUALLY PAID FOR THAT LICENSE " +
            "DURING THE TWELVE MONTHS BEFORE THE EVENT GIVING RISE TO THE CLAIM.\r\n\r\n" +
            "These limitations do not apply where prohibited by law and do not exclude liability that cannot " +
            "legally be limited, including liability for intentional misconduct where applicable."),

        ("23. Indemnification",
            "To the extent permitted by law, you agree to defend, indemnify, and hold harmless BrilaVan and " +
            "its operator, developers, infrastructure providers, and authorized distributors from claims, " +
            "losses, liabilities, damages, judgments, costs, and reasonable expenses arising from your unlawful " +
            "use, unauthorized redistribution, violation of another person’s rights, breach of these Terms, " +
            "fraudulent payment activity, or misuse of an activation code.\r\n\r\n" +
            "This obligation does not require you to indemnify a protected party for that party’s own conduct " +
            "where applicable law prohibits such an agreement. We may control the defense of a covered claim, " +
            "and you agree to provide reasonable cooperation."),

        ("24. Disputes and applicable law",
            "Before filing a formal claim, you and BrilaVan agree to make a good-faith effort to resolve " +
            "the issue through the available support channel. Describe the purchase, code, device, problem, " +
            "requested resolution, and relevant dates. This informal process does not prevent either party " +
            "from seeking urgent relief when necessary to protect security, intellectual property, or legal " +
            "rights.\r\n\r\n" +
            "These Terms are governed by the laws that validly apply to the transaction and the BrilaVan " +
            "operator, without overriding mandatory consumer protections that apply where you live. Any legal " +
            "proceeding must be brought in a court that has lawful jurisdiction over the parties and dispute.\r\n\r\n" +
            "Nothing in these Terms prevents you from contacting a government consumer-protection agency or " +
            "exercising a right that cannot legally be waived."),

        ("25. Changes to these Terms",
            "We may revise these Terms to reflect application changes, new features, security requirements, " +
            "payment practices, legal obligations, or service operations. The updated effective date will " +
            "appear on this page. Material changes may also be communicated through the application, " +
            "code-delivery message, support channel, or another reasonable method.\r\n\r\n" +
            "Changes apply prospectively when posted or on a later date stated in the notice. Continued use " +
            "after the effective date means you accept the revised Terms. If you do not agree to a material " +
            "revision, stop using the service and contact support about any non-waivable rights that may apply."),

        ("26. General provisions",
            "These Terms, together with the plan and price shown at purchase and any written terms issued with " +
            "your code, form the entire agreement regarding BrilaVan. If a separate written offer conflicts " +
            "with these Terms, the more specific term controls only for that offer.\r\n\r\n" +
            "If any provision is found unenforceable, it will be limited or removed only to the minimum extent " +
            "necessary, and the remaining provisions will continue. Failure to enforce a provision once is not " +
            "a waiver. You may not assign or transfer your rights without written permission. We may assign " +
            "these Terms as part of a legitimate transfer, reorganization, or continuation of the service.\r\n\r\n" +
            "Section headings are for convenience and do not change meaning. The words “including” and " +
            "“such as” are illustrative and do not create an exhaustive list. Electronic records and notices " +
            "may be used where permitted by law."),

        ("27. Contact",
            "For activation, billing, privacy, intellectual-property, or technical questions, use the support " +
            "contact supplied with your payment instructions or activation-code delivery. Include only the " +
            "information reasonably needed to identify the transaction and problem.\r\n\r\n" +
            "Never send passwords, full payment-card details, bank credentials, or unrelated private records. " +
            "For code delivery, follow the activation screen instruction and place your correct email address " +
            "in the Cash App payment note.")
    };
}
